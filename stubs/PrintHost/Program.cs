// Stand-in for the printer's print path, the host that starts the print preview and feeds it the job.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;

namespace PrintHost
{
    /// <summary>
    /// Starts the print preview with its five arguments and serves it the job's XPS document
    /// over its preview pipe and its print pipe.
    /// </summary>
    internal static class Program
    {
        #region Constants

        // Job types, as the preview reads them
        const int JobTypeDocument = 1;
        const int JobTypeDocumentToFile = 2;

        #endregion

        /// <summary>
        /// PrintHost &lt;path of JalreBex.exe&gt; &lt;print queue&gt; &lt;document.xps&gt; [&lt;output file&gt;]
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length < 3 || args.Length > 4)
            {
                Console.Error.WriteLine("Usage: PrintHost <path of JalreBex.exe> <print queue> <document.xps> [<output file>]");
                return 2;
            }
            string documentFile = args[2];
            if (!File.Exists(documentFile))
            {
                Console.Error.WriteLine("The document {0} does not exist.", documentFile);
                return 1;
            }
            byte[] document = File.ReadAllBytes(documentFile);
            string outputFile = args.Length == 4 ? args[3] : null;

            string pipeNameForPreview = "JalreBexPreview" + Guid.NewGuid().ToString("N");
            string pipeNameForPrint = "JalreBexPrint" + Guid.NewGuid().ToString("N");
            NamedPipeServerStream pipeForPreview = new NamedPipeServerStream(pipeNameForPreview, PipeDirection.Out);
            NamedPipeServerStream pipeForPrint = new NamedPipeServerStream(pipeNameForPrint, PipeDirection.Out);

            ProcessStartInfo startInfo = new ProcessStartInfo(args[0]);
            foreach (string argument in new string[] { ".", args[1], pipeNameForPreview, pipeNameForPrint, Path.GetFileName(documentFile) })
            {
                startInfo.ArgumentList.Add(argument);
            }
            using (Process program = Process.Start(startInfo))
            {
                // The preview reads both pipes at the same time
                Task.Run(() => ServePipe(pipeForPreview, document, null));
                Task.Run(() => ServePipe(pipeForPrint, document, outputFile));
                program.WaitForExit();
                return program.ExitCode;
            }
        }

        /// <summary>
        /// Send the document to the reader that connects: job type 1 and the document, or, with an output file,
        /// job type 2, the file name's byte count, the file name in UTF-16 and the document.
        /// </summary>
        static void ServePipe(NamedPipeServerStream pipe, byte[] document, string outputFile)
        {
            using (pipe)
            {
                pipe.WaitForConnection();
                // One write, so that the reader finds the whole header at once
                using (MemoryStream message = new MemoryStream())
                {
                    using (BinaryWriter writer = new BinaryWriter(message))
                    {
                        if (outputFile == null)
                        {
                            writer.Write(JobTypeDocument);
                        }
                        else
                        {
                            byte[] fileName = Encoding.Unicode.GetBytes(outputFile);
                            writer.Write(JobTypeDocumentToFile);
                            writer.Write(fileName.Length);
                            writer.Write(fileName);
                        }
                        writer.Write(document);
                        writer.Flush();
                        message.WriteTo(pipe);
                    }
                }
                pipe.Flush();
                if (OperatingSystem.IsWindows())
                {
                    pipe.WaitForPipeDrain();
                }
            }
        }
    }
}
