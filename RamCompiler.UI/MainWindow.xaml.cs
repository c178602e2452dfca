/*
 * Main window that swaps one view at a time into Container, building each view fresh so it
 * re-reads the shared program text.
 */
using System.Windows;
using System.Windows.Controls;

namespace RamCompiler.UI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // Shows the editor at startup; SaveCode does nothing here because the container does
            // not yet hold an editor.
            Editor_Click(null, null);
        }

        private void Editor_Click(object sender, RoutedEventArgs e)
        {
            SaveCode();
            Container.Content = new EditorControl();
        }

        private void Token_Click(object sender, RoutedEventArgs e)
        {
            SaveCode();
            Container.Content = new TokenControl();
        }

        private void Executor_Click(object sender, RoutedEventArgs e)
        {
            SaveCode();
            Container.Content = new ExecutorControl();
        }

        private void SimpleForm_Click(object sender, RoutedEventArgs e)
        {
            SaveCode();
            Container.Content = new SimpleFormControl();
        }

        private void SaveCode()
        {
            // Must run before the next view is created, since that view's constructor reads
            // CodeProvider.Code.
            if (Container.Content is EditorControl)
                (Container.Content as EditorControl).SaveCode();
        }
    }
}
