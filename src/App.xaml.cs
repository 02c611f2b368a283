/*
 * Runs a print preview that is started with five command-line arguments. Two background workers
 * each read an XPS document from a named pipe, one copy for the on-screen preview and one for
 * printing, and startup blocks until both have signalled. The preview copy is opened as a package,
 * registered in PackageStore and handed to PrintPreviewViewModel, whose Print and Delete events
 * come back here. Print either writes the print copy's raw bytes to a file name sent over the pipe
 * or sends the document to the named queue with the print tickets stored in the document. After a
 * print, and on Delete, the main window closes. OnExit releases the streams, the document and the
 * package.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Printing;
using System.Threading;
using System.Windows;
using System.Windows.Xps.Packaging;
using System.Windows.Documents.Serialization;
using System.Windows.Xps;
using System.Windows.Xps.Serialization;
using System.ComponentModel;
using System.IO.Pipes;

namespace JalreBex
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Server name with its backslashes trimmed; it is also the second host tried when
        /// connecting to the pipes, and "." selects the local print server.
        /// </summary>
        private string _PrintServer;
        private string _PrintQueue;
        private string _JobName;
        private string _PipeNameForPreview;
        private string _PipeNameForPrint;
        /// <summary>
        /// Starts true in OnStartup and is cleared by a wrong argument count or by either worker
        /// failing to read its pipe; it decides whether the window is shown.
        /// </summary>
        private bool _IsDocumentReceivedSuccess;
        private XpsDocument _DocumentForPreview;
        private Package _DocumentPackageForPreview;
        /// <summary>
        /// Holds the preview bytes that the preview package reads from, so it has to stay open
        /// until that package is closed in OnExit.
        /// </summary>
        private Stream _DocumentStreamForPreview;
        /// <summary>
        /// Key under which the preview package is registered in PackageStore, so the XpsDocument
        /// can resolve its parts through this URI.
        /// </summary>
        private Uri _DocumentUriForPreview;
        private Stream _DocumentStreamForPrint;
        /// <summary>
        /// File name sent with a type 2 pipe message; when it is set, Print copies the bytes to
        /// this file instead of printing them.
        /// </summary>
        private string _DocumentOutputFileForPrint;
        /// <summary>
        /// Set only while Print writes to a queue, so that the print ticket handler can read the
        /// tickets from it.
        /// </summary>
        private XpsDocument _DocForPrint;
        /// <summary>
        /// Index 0 is signalled by the preview worker and index 1 by the print worker; OnStartup
        /// waits on both.
        /// </summary>
        private static AutoResetEvent[] _WaitHandles = new AutoResetEvent[] { new AutoResetEvent(false), new AutoResetEvent(false) };

        protected override void OnStartup(StartupEventArgs e)
        {
            _DocumentUriForPreview = new Uri("memorystream://XpsForPreview.xps", UriKind.Absolute);
            _IsDocumentReceivedSuccess = true;
            _DocumentOutputFileForPrint = null;
            _DocForPrint = null;

            PrintPreviewView PrintPreviewView = new PrintPreviewView();
            PrintPreviewViewModel PrintPreviewViewModel = new PrintPreviewViewModel();
            PrintPreviewViewModel.PreviewPrint += new EventHandler(PrintPreview_Print);
            PrintPreviewViewModel.PreviewDelete += new EventHandler(PrintPreview_Delete);

            // Expected arguments, in order: print server, print queue, preview pipe name, print
            // pipe name, job name.
            if (e.Args.Length == 5)
            {
                _PrintServer = e.Args[0];
                _PrintQueue = e.Args[1];
                _PipeNameForPreview = e.Args[2];
                _PipeNameForPrint = e.Args[3];
                _JobName = e.Args[4];

                // For example, a server given as \\srv becomes srv.
                _PrintServer = _PrintServer.Trim(new char[] { '\\' });
                // A queue given as a path such as \\srv\queue keeps only its last segment, queue;
                // a name without a double backslash is left unchanged.
                if (_PrintQueue.Contains(@"\\"))
                {
                    string[] splitString;
                    splitString = _PrintQueue.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                    if (splitString.Length > 0)
                    {
                        _PrintQueue = splitString[splitString.Length - 1];
                    }
                }

                // Both streams are created before the workers start, because each worker writes
                // into one of them.
                _DocumentStreamForPreview = new MemoryStream();
                _DocumentStreamForPrint = new MemoryStream();

                BackgroundWorker DocumentForPrintWorker = new BackgroundWorker();

                DocumentForPrintWorker.DoWork += new DoWorkEventHandler(DocumentForPrintWorker_DoWork);
                DocumentForPrintWorker.RunWorkerAsync();

                BackgroundWorker DocumentForPreviewWorker = new BackgroundWorker();

                DocumentForPreviewWorker.DoWork += new DoWorkEventHandler(DocumentForPreviewWorker_DoWork);
                DocumentForPreviewWorker.RunWorkerAsync();

                // Blocks the UI thread until both workers are done; each worker sets its handle on
                // success and on failure, and a worker can take up to 30 rounds of connection
                // attempts.
                _WaitHandles[0].WaitOne();
                _WaitHandles[1].WaitOne();

            }
            else
            {
                _IsDocumentReceivedSuccess = false;
     
            }

            if (_IsDocumentReceivedSuccess)
            {
                PrintPreviewViewModel.JobName = _JobName;
                // Hands the preview document to the view model, which then resets to the first
                // page and the default zoom.
                PrintPreviewViewModel.UpdateXpsDocuments(_DocumentForPreview);

                //setup the window
                PrintPreviewView.DataContext = PrintPreviewViewModel;
                PrintPreviewView.Show();
                PrintPreviewView.Activate();
                PrintPreviewView.Focus();

                base.OnStartup(e);
            }
            else
            {
                // Reached when the arguments are wrong or a pipe read failed, so the window is
                // closed instead of shown.
                System.Windows.Application.Current.MainWindow.Close();
            }
        }

        void PrintPreview_Print(object sender, EventArgs e)
        {
            // A file name came with the print data, so the received XPS bytes are saved to it
            // unchanged instead of being printed.
            if(_DocumentOutputFileForPrint != null)
            {
                // FileMode.Create overwrites an existing file.
                using (FileStream fs = File.Open(_DocumentOutputFileForPrint, FileMode.Create))
                {
                    int bufferSize = 1024;
                    int byteCount;
                    byte[] buffer = new byte[bufferSize];
                    // Rewinds so that the whole document is copied, whatever the stream's current
                    // position.
                    _DocumentStreamForPrint.Seek(0, SeekOrigin.Begin);
                    while ((byteCount = _DocumentStreamForPrint.Read(buffer, 0, bufferSize)) > 0)
                    {
                        fs.Write(buffer, 0, byteCount);
                    }
                }
            }
            else
            {
               // A server name of "." passes null, which selects the local print server; any other
               // name becomes the UNC path \\name.
               using (PrintServer printServer = new PrintServer(_PrintServer == "." ? null : String.Format(@"\\{0}", _PrintServer)))
                {
                    using (PrintQueue printQueue = new PrintQueue(printServer, _PrintQueue))
                    {
                        // The package is registered under this URI while the write runs, so the
                        // XpsDocument can locate its parts.
                        Uri packageUriForPrint = new Uri("memorystream://XpsForPrint.xps", UriKind.Absolute);

                        using (Package package = Package.Open(_DocumentStreamForPrint, FileMode.Open, FileAccess.Read))
                        {
                            PackageStore.AddPackage(packageUriForPrint, package);
                            _DocForPrint = new XpsDocument(package, CompressionOption.NotCompressed, packageUriForPrint.ToString());
                            // The ticket handler is attached before Write, so every sequence,
                            // document and page request gets the ticket stored in the file.
                            XpsDocumentWriter xpsPrinter = PrintQueue.CreateXpsDocumentWriter(printQueue);
                            xpsPrinter.WritingPrintTicketRequired += new WritingPrintTicketRequiredEventHandler(xpsPrinter_WritingPrintTicketRequired);
                            xpsPrinter.Write(_DocForPrint.GetFixedDocumentSequence(), _DocForPrint.FixedDocumentSequenceReader.PrintTicket);
                            //Close the document
                            _DocForPrint.Close();
                            // Cleared so that the ticket handler does not read from a closed
                            // document.
                            _DocForPrint = null;
                            PackageStore.RemovePackage(packageUriForPrint);
                        }

                        // Leaves the print stream at its start for any later read.
                        _DocumentStreamForPrint.Seek(0, SeekOrigin.Begin);
                    }
                }                      
                    
            }
            // Both branches end by closing the window once the job has been handled.
            System.Windows.Application.Current.MainWindow.Close();

        }

        /// <summary>
        /// Answers each ticket request from the serializer with the matching ticket read from
        /// _DocForPrint; e.Sequence counts from 1.
        /// </summary>
        void xpsPrinter_WritingPrintTicketRequired(object sender, WritingPrintTicketRequiredEventArgs e)
        {
            if(e.CurrentPrintTicketLevel == PrintTicketLevel.FixedDocumentSequencePrintTicket)
            {
                if (_DocForPrint != null)
                {
                    e.CurrentPrintTicket = _DocForPrint.FixedDocumentSequenceReader.PrintTicket;
                }
            }
            else if (e.CurrentPrintTicketLevel == PrintTicketLevel.FixedDocumentPrintTicket)
            {
                if (_DocForPrint != null)
                {
                    // Document-level requests count documents from 1, so sequence 2 reads
                    // FixedDocuments[1].
                    e.CurrentPrintTicket = _DocForPrint.FixedDocumentSequenceReader.FixedDocuments[e.Sequence - 1].PrintTicket;
                }
            }
            else if (e.CurrentPrintTicketLevel == PrintTicketLevel.FixedPagePrintTicket)
            {
                if (_DocForPrint != null)
                {
                    // Page numbers run across all documents, so the loop subtracts each document's
                    // page count until the index falls inside one document. Example: with
                    // documents of 3 and 2 pages, Sequence 5 gives index 4; that is past the first
                    // document, so it becomes 1 in document 1, which is the second page of the
                    // second document.
                    int pageIndex = e.Sequence - 1;
                    int docIndex = 0;
                    while (pageIndex >= _DocForPrint.FixedDocumentSequenceReader.FixedDocuments[docIndex].FixedPages.Count)
                    {
                        pageIndex -= _DocForPrint.FixedDocumentSequenceReader.FixedDocuments[docIndex++].FixedPages.Count;
                    }
                    e.CurrentPrintTicket = _DocForPrint.FixedDocumentSequenceReader.FixedDocuments[docIndex].FixedPages[pageIndex].PrintTicket;
                }
            }

        }

        void PrintPreview_Delete(object sender, EventArgs e)
        {
            System.Windows.Application.Current.MainWindow.Close();
        }

        /// <summary>
        /// Releases resources in dependency order: the preview document before its package, the
        /// package removed from PackageStore before it is closed, and the preview stream last
        /// because the package reads from it.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            
            if(_DocumentStreamForPrint != null)
            {
                _DocumentStreamForPrint.Close();
            }

            if(_DocumentForPreview != null)
            {
                _DocumentForPreview.Close();
            }

            if(_DocumentPackageForPreview != null)
            {
                PackageStore.RemovePackage(_DocumentUriForPreview);
                _DocumentPackageForPreview.Close();
            }

            if(_DocumentStreamForPreview != null)
            {
                _DocumentStreamForPreview.Close();
            }

            base.OnExit(e);
        }

        /// <summary>
        /// Runs on a worker thread; on success it opens the received bytes as a read-only package,
        /// registers it and wraps it as the preview XpsDocument.
        /// </summary>
        private void DocumentForPreviewWorker_DoWork(object sender, DoWorkEventArgs e)
        {

            if (GetStreamFromNamedPipe(_DocumentStreamForPreview, _PrintServer, _PipeNameForPreview, null))
            {
                _DocumentPackageForPreview = Package.Open(_DocumentStreamForPreview, FileMode.Open, FileAccess.Read);

                PackageStore.AddPackage(_DocumentUriForPreview, _DocumentPackageForPreview);

                _DocumentForPreview = new XpsDocument(_DocumentPackageForPreview, CompressionOption.NotCompressed, _DocumentUriForPreview.ToString());

            }
            else
            {
                _IsDocumentReceivedSuccess = false;
            }

            // Signals OnStartup on both the success and the failure path.
            _WaitHandles[0].Set();

        }

        private void DocumentForPrintWorker_DoWork(object sender, DoWorkEventArgs e)
        {

            // Collects the output file name that a type 2 message carries.
            NamedPipeData pipeData = new NamedPipeData();
            if (GetStreamFromNamedPipe(_DocumentStreamForPrint, _PrintServer, _PipeNameForPrint, pipeData))
            {
                // Stays null when the sender used a type 1 message, and in that case Print sends
                // the document to the queue.
                _DocumentOutputFileForPrint = pipeData.OutputFile;
            }
            else
            {
                _IsDocumentReceivedSuccess = false;
            }

            _WaitHandles[1].Set();

        }

        /// <summary>
        /// Fills the stream from the named pipe and returns true once one message of type 1 or 2
        /// has been read; each message starts with a 4-byte job type in the machine's byte order.
        /// It makes up to 30 rounds, and each round tries the local machine first and then
        /// serverName, with a 1-second connect timeout, so there are at most 60 attempts.
        /// </summary>
        private bool GetStreamFromNamedPipe(Stream stream, string serverName, string pipeName, NamedPipeData namedPipeData)
        {
            bool success = false;

            string[] serverNames = { ".", serverName };

            for (int loop = 0; loop < 30 && !success; loop++)
            {
                for (int serverNameIndex = 0; serverNameIndex < serverNames.Length && !success; serverNameIndex++)
                {
                    using (NamedPipeClientStream pipe = new NamedPipeClientStream(serverNames[serverNameIndex], pipeName, PipeDirection.In))
                    {
                        try
                        {
                            // A failed or timed-out connect is ignored, and IsConnected below
                            // decides whether to read.
                            pipe.Connect(1000);                                                              
                        }
                        catch (Exception)
                        { }
                        if (pipe.IsConnected)
                        {
                            int bufferSize = 1024;
                            int byteCount = 0;
                            byte[] buffer = new byte[bufferSize];

                            int jobType = 0;
                            byteCount = pipe.Read(buffer, 0, 4);
                            jobType = BitConverter.ToInt32(buffer, 0);

                            switch (jobType)
                            {
                                // Type 1: everything after the job type is the document.
                                case 1:
                                    //DocumentForPreview
                                    while ((byteCount = pipe.Read(buffer, 0, bufferSize)) > 0)
                                    {
                                        stream.Write(buffer, 0, byteCount);
                                    }
                                    stream.Seek(0, SeekOrigin.Begin);
                                    success = true;
                                    break;
                                // Type 2: a 4-byte length, then that many bytes of UTF-16 file
                                // name, then the document. Example: a name of 8 characters is sent
                                // as the length 16 followed by 16 bytes.
                                case 2:
                                    //DocumentForPrint
                                    byteCount = pipe.Read(buffer, 0, 4);
                                    int fileNameLength = BitConverter.ToInt32(buffer, 0);
                                    byte[] fileNameBuffer = new byte[fileNameLength];
                                    int fileNameByteCount = 0;
                                    // Loops because a pipe read can return fewer bytes than
                                    // requested; it stops early if the pipe ends.
                                    while (fileNameByteCount < fileNameLength && (byteCount = pipe.Read(fileNameBuffer, fileNameByteCount, fileNameLength - fileNameByteCount)) > 0)
                                    {
                                        fileNameByteCount += byteCount;
                                    }
                                    // The preview worker passes null, so a file name sent on its
                                    // pipe is read and then dropped.
                                    if (namedPipeData != null)
                                    {
                                        namedPipeData.OutputFile = System.Text.Encoding.Unicode.GetString(fileNameBuffer, 0, fileNameByteCount);
                                    }
                                    while ((byteCount = pipe.Read(buffer, 0, bufferSize)) > 0)
                                    {
                                        stream.Write(buffer, 0, byteCount);
                                    }
                                    // Rewinds so the caller reads the document from its start.
                                    stream.Seek(0, SeekOrigin.Begin);
                                    success = true;
                                    break;
                                // Any other job type is drained and discarded, and success stays
                                // false, so the loops connect again.
                                default:
                                    while ((byteCount = pipe.Read(buffer, 0, bufferSize)) > 0) ;
                                    break;
                            }
                        }
                    }
                }
            }

            return success;
        }
    }

    /// <summary>
    /// Carries the output file name out of GetStreamFromNamedPipe.
    /// </summary>
    internal class NamedPipeData
    {
        public string OutputFile { get; set; }
    }

}
