/*
 * Shows the view model's document in a page viewer and sizes the window to fit the current page.
 * When DataContext changes, the window moves its PropertyChanged subscription from the old view
 * model to the new one and loads the new paginator. Later "Document" notifications reload the
 * paginator.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace JalreBex
{
    /// <summary>
    /// Interaction logic for PrintPreviewView.xaml
    /// </summary>
    public partial class PrintPreviewView : Window
    {
        public PrintPreviewView()
        {
            InitializeComponent();
            // All wiring to the view model happens here, because DataContext is assigned after
            // construction.
            this.DataContextChanged += new DependencyPropertyChangedEventHandler(PrintPreviewView_DataContextChanged);
        }

        /// <summary>
        /// Reset the document paginator when it's changed.
        /// </summary>
        void PrintPreviewView_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Document")
            {
                docPageView.DocumentPaginator = ((PrintPreviewViewModel)DataContext).Document;
                FitWindowtoPage();
            }
        }

        /// <summary>
        /// Connect the view model to the document view and connect up notification of document-changed events.
        /// </summary>
        void PrintPreviewView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribes from the old view model so it no longer drives this window.
            if (e.OldValue != null)
            {
                ((System.ComponentModel.INotifyPropertyChanged)e.OldValue).PropertyChanged -=
                    new System.ComponentModel.PropertyChangedEventHandler(PrintPreviewView_PropertyChanged);
            }
            if (e.NewValue != null)
            {
                ((System.ComponentModel.INotifyPropertyChanged)e.NewValue).PropertyChanged +=
                    new System.ComponentModel.PropertyChangedEventHandler(PrintPreviewView_PropertyChanged);
                // Expects Document to be set already; in App it is filled before DataContext is
                // assigned.
                docPageView.DocumentPaginator = ((PrintPreviewViewModel)e.NewValue).Document;
                FitWindowtoPage();
            }
        }

        private void FitWindowtoPage()
        {
            PrintPreviewViewModel vm;
            vm = DataContext as PrintPreviewViewModel;
            if (vm != null)
            {
                // Uses half the page size, the same factor as the view model's starting zoom, plus
                // room for the window frame. Example: an 816 by 1056 page gives a 458 by 648
                // window.
                Width = vm.Document.GetPage(vm.PageNumber).Size.Width * 0.5 + 50;
                Height = vm.Document.GetPage(vm.PageNumber).Size.Height * 0.5 + 120;
            }

        }
    }
}
