using System;
using System.Windows.Documents;
using System.Windows.Xps.Packaging;
using System.ComponentModel;

namespace JalreBex
{
    /// <summary>
    /// The print preview window's view model.
    /// </summary>
    internal class PrintPreviewViewModel : INotifyPropertyChanged
    {

        #region public functions
        /// <summary>
        /// Create a new print preview instance.
        /// </summary>
        public PrintPreviewViewModel()
        {
            // Create the commands
            GoToFirstPageCommand = new DocumentCommand(
                p => this.PageNumber > 0,
                p => this.PageNumber = 0);
            GoToPreviousPageCommand = new DocumentCommand(
                p => this.PageNumber > 0,
                p => --this.PageNumber);
            // Next and Last are enabled only while the paginator has a settled page count and the
            // current page is not the last one.
            GoToNextPageCommand = new DocumentCommand(
                p => this.Document != null && this.Document.IsPageCountValid && this.PageNumber + 1 < this.Document.PageCount,
                p => ++this.PageNumber);
            GoToLastPageCommand = new DocumentCommand(
                p => this.Document != null && this.Document.IsPageCountValid && this.PageNumber + 1 < this.Document.PageCount,
                p => this.PageNumber = this.Document.PageCount - 1);
            // Zoom moves in steps of 0.5 between 0.5 and 2.0, giving 0.5, 1.0, 1.5 and 2.0. These
            // values are exact in double, so the limit checks and the equality test in the setter
            // hit them exactly.
            ZoomInCommand = new DocumentCommand(
                p => this.DocumentZoom >= ZoomMax ? false : true,
                p => this.DocumentZoom += ZoomDelta);
            ZoomOutCommand = new DocumentCommand(
                p => this.DocumentZoom <= ZoomMin ? false : true,
                p => this.DocumentZoom -= ZoomDelta);
            // Print and Delete are always enabled. They only raise events, and the subscriber
            // decides what happens.
            PrintCommand = new DocumentCommand(
                p => true,
                p => 
                {
                    if (null != PreviewPrint)
                    {
                        PreviewPrint(this, new EventArgs());
                    }
                });
            DeleteCommand = new DocumentCommand(
                p => true,
                p =>
                {
                    if (null != PreviewDelete)
                    {
                        PreviewDelete(this, new EventArgs());
                    }
                });

            // Initialize to default values
            this.XpsDocumentForPreview = null;
            // The commands are created first because the Document, DocumentZoom and PageNumber
            // setters call UpdateCommand on them. With Document null, Next and Last stay disabled
            // until UpdateXpsDocuments supplies a document.
            this.FixedDocumentSequenceForPreview = null;
            this.Document = null;
            this.DocumentZoom = ZoomDefault;
            this.PageNumber = 0;
        }

        #endregion

        #region Events

        public event EventHandler PreviewDelete;

        public event EventHandler PreviewPrint;

        #endregion

        #region Application Properties

        /// <summary>
        /// This is the application title, formatted to include the current page number.
        /// </summary>
        /// <remarks>This changes when PageNumber changes.</remarks>
        public string ApplicationTitle
        {
            // The shown page number is 1-based, so PageNumber 0 reads "page 1".
            get
            {
                return string.Format("Print Preview - page {0} ({1})", 
                    this._PageNumber + 1,
                    this._JobName);
            }
        }

        public string JobName
        {
            get
            {
                return _JobName;
            }
            set
            {
                if (_JobName != value)
                {
                    _JobName = value;
                    NotifyPropertyChanged(JobNamePropertyName);
                    // The title embeds the job name, so its change is raised as well.
                    NotifyPropertyChanged(ApplicationTitlePropertyName);
                }
            }
        }

        #endregion

        #region Document

        /// <summary>
        /// Gets and sets the document's paginator.
        /// </summary>
        public DocumentPaginator Document
        {
            get
            {
                return _Document;
            }
            set
            {
                // Notifications and command updates fire only on an actual change, so assigning
                // the same paginator again does nothing.
                if (this._Document != value)
                {
                    this._Document = value;
                    this.NotifyPropertyChanged(DocumentPropertyName);
                    //
                    //  Since the document changed, re-evaluate whether its safe
                    //  to perform the page commands
                    //
                    this.GoToFirstPageCommand.UpdateCommand();
                    this.GoToPreviousPageCommand.UpdateCommand();
                    this.GoToNextPageCommand.UpdateCommand();
                    this.GoToLastPageCommand.UpdateCommand();
                }
            }
        }

        /// <summary>
        /// Gets and sets the document zoom factor.
        /// </summary>
        public double DocumentZoom
        {
            get
            {
                return _DocumentZoom;
            }
            set
            {
                if (this._DocumentZoom != value)
                {
                    this._DocumentZoom = value;
                    this.NotifyPropertyChanged(DocumentZoomPropertyName);
                    //
                    //  Changing the zoom level may affect whether zoom out
                    //  or zoom in can be used
                    //
                    this.ZoomInCommand.UpdateCommand();
                    this.ZoomOutCommand.UpdateCommand();
                }
            }
        }

        /// <summary>
        /// Gets and sets the page number [0 .. PageCount - 1]
        /// </summary>
        public int PageNumber
        {
            get
            {
                return _PageNumber;
            }
            set
            {
                // There is no range check here. The command predicates keep the value within 0 to
                // PageCount - 1.
                if (this._PageNumber != value)
                {
                    this._PageNumber = value;
                    NotifyPropertyChanged(PageNumberPropertyName);
                    //
                    // Update the application title, since it has page number info
                    //
                    NotifyPropertyChanged(ApplicationTitlePropertyName);
                    // Update the page related UI commands, since
                    // the current page changed
                    this.GoToFirstPageCommand.UpdateCommand();
                    this.GoToPreviousPageCommand.UpdateCommand();
                    this.GoToNextPageCommand.UpdateCommand();
                    this.GoToLastPageCommand.UpdateCommand();
                }
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Go to the first page in the document.
        /// </summary>
        public DocumentCommand GoToFirstPageCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Go to the previous page in the document.
        /// </summary>
        public DocumentCommand GoToPreviousPageCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Go to the next page in the document.
        /// </summary>
        public DocumentCommand GoToNextPageCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Go to the last page in the document.
        /// </summary>
        public DocumentCommand GoToLastPageCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Print the current document.
        /// </summary>
        public DocumentCommand PrintCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Delete the current document.
        /// </summary>
        public DocumentCommand DeleteCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Zoom into the page.
        /// </summary>
        public DocumentCommand ZoomInCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Zoom out of the page.
        /// </summary>
        public DocumentCommand ZoomOutCommand
        {
            get;
            private set;
        }

        #endregion

        #region Privates

        // 
        //  View-model properties
        //
        private string _JobName;
        private System.Windows.Documents.DocumentPaginator _Document;
        private double _DocumentZoom;
        private int _PageNumber;

        /// <summary>
        /// Reset the page properties to the defaults.
        /// </summary>
        private void ResetPageProperties()
        {
            // Runs after a new document is set, so the view starts on the first page at the
            // default zoom.
            DocumentZoom = ZoomDefault;
            PageNumber = 0;
        }

        //
        //  XPS Documents used for viewing the data
        //
        private XpsDocument XpsDocumentForPreview { get; set; }
        private FixedDocumentSequence FixedDocumentSequenceForPreview { get; set; }

        #endregion

        #region Commands

        /// <summary>
        /// A null argument leaves the current document in place. A previously held document is
        /// closed before the new one replaces it.
        /// </summary>
        public void UpdateXpsDocuments(XpsDocument forView)
        {
            if (forView != null)
            {
                if (null != XpsDocumentForPreview)
                {
                    XpsDocumentForPreview.Close();
                }
                XpsDocumentForPreview = forView;
                FixedDocumentSequenceForPreview = XpsDocumentForPreview.GetFixedDocumentSequence();
                // Setting Document raises its change, which makes the view swap paginators and
                // resize before the page and zoom are reset.
                Document = FixedDocumentSequenceForPreview.DocumentPaginator;
                ResetPageProperties();
            }
        }

        #endregion
        #region Constants & Member Variables

        // Zoom limits
        const double ZoomMax = 2.0;
        /// <summary>
        /// ZoomDelta must divide the span from ZoomMin to ZoomMax so the steps land exactly on both
        /// limits.
        /// </summary>
        const double ZoomMin = 0.5;
        const double ZoomDelta = 0.5;
        const double ZoomDefault = 0.5;

        // Property name to property-changed events
        const string ApplicationTitlePropertyName = "ApplicationTitle";
        const string JobNamePropertyName = "JobName";
        const string DocumentPropertyName = "Document";
        const string DocumentZoomPropertyName = "DocumentZoom";
        const string PageNumberPropertyName = "PageNumber";

        #endregion

        #region INotifyPropertyChanged Members

        /// <summary>
        /// The PropertyChanged event provides notifies clients when individual properties change.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// A helper method for raising the PropertyChanged event.
        /// </summary>
        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}
