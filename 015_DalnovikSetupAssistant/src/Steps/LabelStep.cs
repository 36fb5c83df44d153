namespace Dalnovik.SetupAssistant.Steps
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;
    using Dalnovik.Gui;

    //-////////////////////////////////////////////////////
    /// <summary>
    /// Simple label step to display informational text.
    /// </summary>
    public class LabelStep : StepBase
    {
        //-- Delegates
        private delegate void UpdateTextDelegate(string text);


        //-- Instance variables
        private System.Windows.Forms.Label lblInformation;
        private System.ComponentModel.IContainer components;

        #region constructors
        //-//////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Issue: LabelStep
        /// Purpose: Info Step with options
        /// </summary>
        /// <param name="stepInformation">ComponentStep.</param>
        /// <param name="propertyBag">Dictionary[string,string] of constructor parameters or more.</param>
        public LabelStep(ComponentStep stepInformation, Dictionary<string, string> propertyBag)
            : base(stepInformation, propertyBag)
        {
            this.InitializeComponent();
        }
        #endregion

        #region protected methods
        //-/////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Issue: UpdateInformationText
        /// Purpose: Information text in base class was updated with new value
        /// </summary>
        /// <param name="text">Updated information text</param>
        protected override void UpdateInformationText(string text)
        {
            // Null text is ignored and the label keeps its previous text, which also covers calls
            // made before InitializeComponent has created the label.
            if (text != null && this.lblInformation != null)
            {
                if (this.lblInformation.InvokeRequired)
                {
                    // Invoke blocks the calling thread until the UI thread has re-entered this
                    // method, where InvokeRequired is then false and the text is set directly.
                    this.lblInformation.Invoke(new UpdateTextDelegate(UpdateInformationText), new object[] { text });
                }
                else
                {
                    this.lblInformation.Text = text;
                }
            }
        }

        //-/////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Issue: UpdateClientHeight
        /// Purpose: Update height of this step's user control based on any
        ///		new information needing displayed.
        /// </summary>
        /// <returns>Height of the custom portion of this User Control.</returns>
        protected override int UpdateClientHeight()
        {
            // The text is measured at the label's current width, so wrapped lines are counted, and
            // the fractional height is truncated by the cast.
            int newHeight = (int)this.lblInformation.CreateGraphics().MeasureString(
                                            this.lblInformation.Text,
                                            this.lblInformation.Font,
                                            this.lblInformation.Width).Height;

            // The label gets 2 pixels of slack over the measured text height, e.g. a measured 13
            // becomes 15, so the last line of text is not cut off.
            this.SetHeight(newHeight + 2);
            // The returned client height adds 6 pixels to the measured text, e.g. 13 becomes 19,
            // leaving 4 more pixels of margin around the label than the label itself gets.
            return newHeight + 6;
        }
        #endregion

        #region private methods
        //-////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Issue: SetHeight
        /// Purpose: Set label height to new value.
        /// </summary>
        /// <param name="newHeight">The new height of the label.</param>
        private void SetHeight(int newHeight)
        {
            if (this.lblInformation.InvokeRequired)
            {
                // Invoke blocks until the height is set on the UI thread, so the caller's later
                // layout work sees the new height.
                this.lblInformation.Invoke((IntHandler)((value) => { this.lblInformation.Height = value; }), new object[] { newHeight });
            }
            else
            {
                this.lblInformation.Height = newHeight;
            }
        }

        //-////////////////////////////////////////////////////////
        /// <summary>
        /// Issue: Dispose( disposing )
        /// Purpose: Allow for disposal of changes form.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // The components container is disposed only on an explicit Dispose, never from a
            // finalizer, where managed objects must not be touched.
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        //-////////////////////////////////////////////////////////
        /// <summary>
        /// Issue: InitializeComponent
        /// Purpose: Designer generated code
        /// </summary>
        private void InitializeComponent()
        {
            this.lblInformation = new System.Windows.Forms.Label();
            this.panelMiddleClient.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelMiddleClient
            // 
            this.panelMiddleClient.Controls.Add(this.lblInformation);
            this.panelMiddleClient.Size = new System.Drawing.Size(989, 29);
            // 
            // lblInformation
            // 
            this.lblInformation.BackColor = System.Drawing.Color.White;
            this.lblInformation.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblInformation.Location = new System.Drawing.Point(0, 0);
            this.lblInformation.Name = "lblInformation";
            this.lblInformation.Size = new System.Drawing.Size(989, 13);
            this.lblInformation.TabIndex = 0;
            this.lblInformation.Text = "label1";
            // 
            // LabelStep
            // 
            this.ActionButtonEnabled = true;
            this.ActionButtonVisible = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "LabelStep";
            this.Size = new System.Drawing.Size(1173, 82);
            this.panelMiddleClient.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
