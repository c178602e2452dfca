/*
 * Renders the shared program text as a stream of coloured, bracketed tokens. The constructor
 * tokenizes the text and builds a FlowDocument in PrepareDocument, which groups tokens into one
 * paragraph per statement and turns each token into runs with FormatToken. Any exception while
 * tokenizing or building shows only the message in red through PrepareErrorDocument. The
 * document's page width follows the control's width so lines wrap to the visible area.
 */
using RamCompiler.Tokenizer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace RamCompiler.UI
{
    /// <summary>
    /// Interaction logic for TokenControl.xaml
    /// </summary>
    public partial class TokenControl : UserControl
    {
        private static SolidColorBrush Green = new SolidColorBrush(Color.FromRgb(133, 153, 0));
        private static SolidColorBrush Cyan = new SolidColorBrush(Color.FromRgb(42, 161, 152));
        private static SolidColorBrush Blue = new SolidColorBrush(Color.FromRgb(38, 139, 210));
        private static SolidColorBrush Violet = new SolidColorBrush(Color.FromRgb(108, 113, 196));
        private static SolidColorBrush Magenta = new SolidColorBrush(Color.FromRgb(211, 54, 130));
        private static SolidColorBrush Red = new SolidColorBrush(Color.FromRgb(220, 50, 47));
        private static SolidColorBrush Orange = new SolidColorBrush(Color.FromRgb(203, 75, 22));
        private static SolidColorBrush Yellow = new SolidColorBrush(Color.FromRgb(181, 137, 0));
        private static SolidColorBrush White = new SolidColorBrush(Colors.White);

        /// <summary>
        /// Assigned once in the constructor and enumerated only by PrepareDocument.
        /// </summary>
        IEnumerable<Token> Tokens;
        public TokenControl()
        {
            InitializeComponent();
            Tokenizer.Tokenizer tokenizer = new Tokenizer.Tokenizer(new StringReader(CodeProvider.Code));
            // PrepareDocument sits inside the try as well, so if the sequence is produced lazily,
            // errors raised while enumerating it are caught too.
            try
            {
                Tokens = tokenizer.Tokenize();
                PrepareDocument();
            }
            catch(Exception ex)
            {
                PrepareErrorDocument(ex.Message);
            }
        }

        private void PrepareErrorDocument(string error)
        {
            var paragraph = new Paragraph();
            paragraph.Margin = new Thickness(0);
            var document = new FlowDocument();
            var run = new Run();
            run.Text = error;
            run.Foreground = Red;
            paragraph.Inlines.Add(run);
            document.Blocks.Add(paragraph);
            CodeArea.Document = document;
        }

        private void PrepareDocument()
        {
            var paragraph = new Paragraph();
            paragraph.Margin = new Thickness(0);
            var document = new FlowDocument();
            // A paragraph is added to the document when it gets its first inline, so each
            // paragraph is added once and empty ones are never added.
            foreach (var token in Tokens)
            {
                switch (token.TokenType)
                {
                    // The statement terminator closes the current line: it is appended, then a
                    // fresh paragraph starts for the next statement.
                    case TokenType.EndStatement:
                        {
                            if (paragraph.Inlines.Count == 0)
                                document.Blocks.Add(paragraph);
                            paragraph.Inlines.AddRange(FormatToken(token));
                            paragraph = new Paragraph();
                            paragraph.Margin = new Thickness(0);
                        }
                        break;
                    case TokenType.EndInput:
                        {
                            // A non-empty paragraph is already in the document, so EndInput gets a
                            // paragraph of its own; e.g. Load, Integer 5, EndInput yields '[Load]
                            // [Integer 5] ' then '[EndInput] ' on separate lines.
                            if (paragraph.Inlines.Count != 0)
                            {
                                paragraph = new Paragraph();
                                paragraph.Margin = new Thickness(0);
                            }
                            paragraph.Inlines.AddRange(FormatToken(token));
                            document.Blocks.Add(paragraph);
                            // This fresh paragraph stays detached unless more tokens follow.
                            paragraph = new Paragraph();
                            paragraph.Margin = new Thickness(0);
                        }
                        break;

                    default:
                        if (paragraph.Inlines.Count == 0)
                            document.Blocks.Add(paragraph);
                        paragraph.Inlines.AddRange(FormatToken(token));
                        break;
                }
            }
            CodeArea.Document = document;
        }

        /// <summary>
        /// Each token becomes three runs: a white '[', the coloured token text, and a white '] '
        /// that separates it from the next token.
        /// </summary>
        private IEnumerable<Inline> FormatToken(Token token)
        {
            var result = new List<Inline>();
            result.Add(new Run() { Text = "[", Foreground = new SolidColorBrush(Colors.White) });
            var tokenRun = new Run();
            result.Add(tokenRun);
            switch (token.TokenType)
            {
                // Operation keywords are shown by their type name in blue.
                case TokenType.Add:
                case TokenType.Divide:
                case TokenType.Write:
                case TokenType.Load:
                case TokenType.Store:
                case TokenType.Halt:
                case TokenType.Jump:
                case TokenType.JumpZero:
                case TokenType.JumpGreaterZero:
                case TokenType.Multiply:
                case TokenType.Read:
                case TokenType.ReportStatus:
                case TokenType.Subtract:
                    tokenRun.Text = token.TokenType.ToString();
                    tokenRun.Foreground = Blue;
                    break;
                // Addressing modes are shown in red.
                case TokenType.ImmediateMode:
                case TokenType.IndirectMode:
                    tokenRun.Text = token.TokenType.ToString();
                    tokenRun.Foreground = Red;
                    break;
                case TokenType.Integer:
                    // Integer and identifier tokens add their value or name after the label, e.g.
                    // 'Integer 42'.
                    tokenRun.Text = "Integer " + (token as IntegerToken).Value;
                    tokenRun.Foreground = Orange;
                    break;
                case TokenType.Identifier:
                    tokenRun.Text = token.TokenType.ToString() + " " + (token as IdentifierToken).Name;
                    tokenRun.Foreground = Green;
                    break;
                // Structural markers are shown in white by type name; types not listed here leave
                // the middle run without text, giving '[] '.
                case TokenType.NextLabel:
                case TokenType.EndStatement:
                case TokenType.EndInput:
                    tokenRun.Foreground = White;
                    tokenRun.Text = token.TokenType.ToString();
                    break;
            }
            result.Add(new Run() { Text = "] ", Foreground = new SolidColorBrush(Colors.White) });
            return result;
        }

        private void CodeArea_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Matches the page width to the box's actual width on each resize, so text wraps at
            // the visible edge instead of at a fixed page width.
            CodeArea.Document.PageWidth = CodeArea.ActualWidth;
        }
    }
}
