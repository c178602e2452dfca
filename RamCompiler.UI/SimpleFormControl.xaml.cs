/*
 * Shows the parsed program as a tree, with one top-level node per statement and its operands as
 * child nodes. The constructor parses the shared text with SfiParser and routes each statement
 * through CreateNode, which picks a builder by StatementType. Any failure, including an unknown
 * statement type, replaces the whole control content with the error message in red.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RamCompiler.SimpleForm;

namespace RamCompiler.UI
{
    /// <summary>
    /// Interaction logic for SimpleFormControl.xaml
    /// </summary>
    public partial class SimpleFormControl : UserControl
    {
        public SimpleFormControl()
        {
            InitializeComponent();
            try
            {
                var parser = new SfiParser(new StringReader(CodeProvider.Code));
                var statements = parser.Parse();
                foreach (var s in statements)
                {
                    SfiTree.Items.Add(CreateNode(s));
                }
            }
            catch(Exception ex)
            {
                this.Foreground = new SolidColorBrush(Color.FromRgb(220, 50, 47));
                this.Content = ex.Message;
            }
        }

        private TreeViewItem CreateNode(Statement stat)
        {
            // Each case casts with as, so the StatementType must match the concrete class or the
            // builder receives null.
            switch (stat.StatementType)
            {
                case StatementType.Halt:
                    return CreateHaltStatement(stat as HaltStatement);
                case StatementType.Jump:
                    return CreateJumpStatement(stat as JumpStatement);
                case StatementType.Label:
                    return CreateLabelStatement(stat as LabelStatement);
                case StatementType.Report:
                    return CreateReportStatement(stat as ReportStatement);
                case StatementType.Simple:
                    return CreateSimpleStatement(stat as SimpleStatement);
                default:
                    // Reached for a type with no builder; the constructor's catch shows this as
                    // the error text.
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Halt and report nodes show only the statement kind and have no children.
        /// </summary>
        private TreeViewItem CreateHaltStatement(HaltStatement stat)
        {
            var node = new TreeViewItem() { Header = "[HaltStatement]" };
            return node;
        }

        private TreeViewItem CreateReportStatement(ReportStatement stat)
        {
            var node = new TreeViewItem() { Header = "[ReportStatement]" };
            return node;
        }

        private TreeViewItem CreateLabelStatement(LabelStatement stat)
        {
            var node = new TreeViewItem() { Header = "[LabelMark " + stat.Name + "]" };
            return node;
        }

        private TreeViewItem CreateJumpStatement(JumpStatement stat)
        {
            var node = new TreeViewItem() { Header = "[JumpStatement]" };

            // The condition and destination label become child nodes, shown through string
            // concatenation of their values.
            node.Items.Add(new TreeViewItem() { Header = "Condition: " + stat.Condition });
            node.Items.Add(new TreeViewItem() { Header = "Destination: " + stat.Label });

            return node;
        }

        private TreeViewItem CreateSimpleStatement(SimpleStatement stat)
        {
            // The operation goes in the header so the collapsed tree still shows what each
            // statement does; mode and argument are children.
            var node = new TreeViewItem() { Header = "[SimpleStatement " + stat.Operation + "]" };

            node.Items.Add(new TreeViewItem() { Header = "Mode: " + stat.Mode });
            node.Items.Add(new TreeViewItem() { Header = "Argument: " + stat.Argument });

            return node;
        }
    }
}
