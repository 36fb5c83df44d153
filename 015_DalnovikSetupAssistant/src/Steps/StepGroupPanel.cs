/*
 * Draws a 24-pixel-high group header: a light steel blue to white gradient with the bold Title
 * text drawn at 4,4. It repaints fully on every resize.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Dalnovik.Gui;

namespace Dalnovik.SetupAssistant.Steps {
    public class StepGroupPanel : Panel {
        public StepGroupPanel() {
            this.Height = 24;
        }

        public string Title {
            get;
            set;
        }

        private static Font HeaderFont {
            get {
                // Each access builds a new Font and Brush, so every paint gets fresh objects.
                return new Font(new FontFamily("Tahoma"), 10, FontStyle.Bold);
            }
        }

        private static Brush HeaderBrush {
            get {
                return new SolidBrush(Color.FromArgb(40, 40, 90));
            }
        }

        protected override void OnPaint(PaintEventArgs e) {
            Gradient.DrawOnControl(this, Color.LightSteelBlue, Color.White, 0, e.Graphics);
            e.Graphics.DrawString(Title, HeaderFont, HeaderBrush, 4, 4);
        }

        protected override void OnResize(EventArgs eventargs) {
            // Refresh forces a full repaint, so the gradient is drawn again across the new size
            // rather than only over the newly exposed area.
            Refresh();
        }
    }
}
