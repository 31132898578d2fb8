/*
 * Stand-in for the Microsoft Edge WebView2 runtime's Windows Forms control, which exists only on
 * Windows. It paints the current page's title and text, so that a person sees what loaded.
 */
using System;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using AngleSharp.Dom;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public WebView2()
        {
            DoubleBuffered = true;
            // Scripts and their timers change the page between navigations.
            Timer repaint = new Timer { Interval = 500 };
            repaint.Tick += delegate { Invalidate(); };
            repaint.Start();
        }

        public Color DefaultBackgroundColor { get; set; } = Color.White;

        /// <summary>Null until EnsureCoreWebView2Async has run.</summary>
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// The environment is ignored and the task is already complete; WebView2 starts a browser
        /// process with it.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        internal Bitmap TakePicture()
        {
            Bitmap picture = new Bitmap(Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height));
            using (Graphics graphics = Graphics.FromImage(picture))
            {
                Render(graphics);
            }
            return picture;
        }

        /// <summary>
        /// Only the title and visible text are drawn, with no layout, styles or images, unlike
        /// WebView2, which renders the page.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Render(e.Graphics);
        }

        private void Render(Graphics graphics)
        {
            graphics.Clear(DefaultBackgroundColor);
            IDocument document = CoreWebView2 == null ? null : CoreWebView2.Document;
            if (document == null) return;
            string text = document.Body == null ? "" : Regex.Replace(VisibleText(document.Body), @"\s+", " ").Trim();
            int width = ClientSize.Width - 24;
            using (Font titleFont = new Font(Font.FontFamily, 14f, FontStyle.Bold))
            using (Brush brush = new SolidBrush(ForeColor))
            {
                graphics.DrawString(string.IsNullOrEmpty(document.Title) ? CoreWebView2.Source : document.Title, titleFont, brush, new RectangleF(12, 12, width, 30));
                graphics.DrawString(text, Font, brush, new RectangleF(12, 48, width, ClientSize.Height - 60));
            }
        }

        /// <summary>The text of a node, without scripts, styles and hidden elements.</summary>
        private static string VisibleText(INode node)
        {
            IElement element = node as IElement;
            if (element != null && (element.LocalName == "script" || element.LocalName == "style" || element.HasAttribute("hidden")))
                return "";
            if (node.NodeType == NodeType.Text) return node.TextContent;
            StringBuilder text = new StringBuilder();
            foreach (INode child in node.ChildNodes) text.Append(VisibleText(child)).Append(' ');
            return text.ToString();
        }
    }
}
