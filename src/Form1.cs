/*
 * An empty 800 by 450 form titled "Form1"; its constructor only runs InitializeComponent, and
 * Dispose releases the components container that method creates.
 */
namespace ScreenCaptureAnswer
{
    public class Form1 : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;

        public Form1()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Text = "Form1";
        }
    }
}
