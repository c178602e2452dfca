/*
 * Editor view that loads the shared program text into its text box when created, and writes it
 * back only when SaveCode is called.
 */
using System.Windows;
using System.Windows.Controls;

namespace RamCompiler.UI
{
    /// <summary>
    /// Interaction logic for EditorControl.xaml
    /// </summary>
    public partial class EditorControl : UserControl
    {
        public EditorControl()
        {
            InitializeComponent();
            CodeArea.Text = CodeProvider.Code;
        }
        internal void SaveCode()
        {
            CodeProvider.Code = CodeArea.Text;
        }
    }
}
