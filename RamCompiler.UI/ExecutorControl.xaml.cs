/*
 * Compiles the shared program text and runs it on a background thread, with this control acting as
 * the program's console and register log. The constructor parses the text with SfiParser, compiles
 * it to a delegate with ILCompiler, and starts that delegate asynchronously. The nested
 * InternalProgram is passed to the delegate and forwards its writes and register reports to the UI
 * through the Dispatcher. Reads block the worker in WaitForInput until Input_KeyDown hands over
 * the typed line through the inputReady event.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using RamCompiler.SimpleForm;

namespace RamCompiler.UI
{
    /// <summary>
    /// Interaction logic for ExecutorControl.xaml
    /// </summary>
    public partial class ExecutorControl : UserControl
    {
        private static SolidColorBrush Green = new SolidColorBrush(Color.FromRgb(133, 153, 0));
        private static SolidColorBrush Red = new SolidColorBrush(Color.FromRgb(220, 50, 47));

        /// <summary>
        /// Signalled by Input_KeyDown once a line is entered; it starts unsignalled so the first
        /// Read blocks.
        /// </summary>
        private ManualResetEvent inputReady;
        /// <summary>
        /// Written on the UI thread before inputReady is set, and read by the worker after the wait
        /// returns.
        /// </summary>
        private string inputText;
        public ExecutorControl()
        {
            InitializeComponent();
            Input.Background = Red;
            Input.IsReadOnly = true;
            inputReady = new ManualResetEvent(false);
            // Column 0 shows the row number; ReportRegisters relies on it being the only column
            // before the register columns.
            RegisterTracks.Columns.Add(new DataGridTextColumn { Header = "#", Binding = new Binding("[0]") });

            try
            {
                var parser = new SfiParser(new StringReader(CodeProvider.Code));
                var statements = parser.Parse();
                var compiler = new Compiler.ILCompiler(statements);
                var action = compiler.Compile();
                var run = new Action(() => action(new InternalProgram(this)));
                // Runs on a pool thread so the UI stays responsive while the program waits for
                // input. Runtime exceptions surface at EndInvoke in this callback and are appended
                // in red, including a failed BigInteger.Parse of the typed input.
                run.BeginInvoke(result =>
                {
                    try
                    {
                        run.EndInvoke(result);
                    }
                    catch (Exception ex)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            Output.Text += ex.Message;
                            Output.Foreground = Red;
                        });
                    }
                }, null);
            }
            catch (Exception ex)
            {
                // Parse or compile errors replace the output instead of appending to it, since
                // nothing has run yet.
                Output.Text = ex.Message;
                Output.Foreground = Red;
            }
        }

        private class InternalProgram : Compiler.IProgram
        {
            private ExecutorControl control;
            public InternalProgram(ExecutorControl control)
            {
                this.control = control;
            }

            public void ReportRegisters(Compiler.RegisterList list)
            {
                control.Dispatcher.Invoke(() =>
                {
                    var grid = control.RegisterTracks;
                    // Grows the grid to list.Count + 1 columns; e.g. with only '#' and two
                    // registers it adds R0 bound to [1], then R1 bound to [2].
                    while (grid.Columns.Count <= list.Count)
                    {
                        grid.Columns.Add(new DataGridTextColumn
                        {
                            Header = "R" + (grid.Columns.Count - 1),
                            Binding = new Binding("[" + grid.Columns.Count + "]")
                        });
                    }
                    var row = new string[list.Count + 1];
                    for(int i = 1; i < row.Length; i++)
                    {
                        row[i] = list[i - 1].ToString();
                    }
                    // The row number is the count of rows already in the grid, so rows are
                    // numbered from 0.
                    row[0] = grid.Items.Count.ToString();
                    grid.Items.Add(new DataGridRow() { Item = row });
                });
            }

            public void Write(System.Numerics.BigInteger integer)
            {
                control.Dispatcher.Invoke(() => control.Output.Text += integer.ToString() + '\n');
            }

            public System.Numerics.BigInteger Read()
            {
                var input = control.WaitForInput();
                return System.Numerics.BigInteger.Parse(input);
            }
        }

        private void Input_KeyDown(object sender, KeyEventArgs e)
        {
            if(e.Key == Key.Return && !Input.IsReadOnly)
            {
                Input.IsReadOnly = true;
                inputText = Input.Text;
                Input.Text = "";
                Input.Background = Red;
                inputReady.Set();
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            RegisterTracks.Items.Clear();
            RegisterTracks.Columns.Clear();
            RegisterTracks.Columns.Add(new DataGridTextColumn { Header = "#", Binding = new Binding("[0]") });
        }

        internal string WaitForInput()
        {
            this.Dispatcher.Invoke(() =>
            {
                Input.Background = Green;
                Input.IsReadOnly = false;
            });
            inputReady.WaitOne();
            inputReady.Reset();
            return inputText;
        }
    }
}
