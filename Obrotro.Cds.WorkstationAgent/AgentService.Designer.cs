namespace Obrotro.Cds.WorkstationAgent 
{
    #region bulk of InitializeComponent implementation
    partial class AgentService 
    {
        /// <summary> Required designer variable. </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> Clean up any resources being used. </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "We want to dispose as much objects as possible")]
        protected override void Dispose( bool disposing )
        {
            try
            {
                if( disposing )
                {
                    if ( components != null ) components.Dispose();
			        CleanUp();

                    if (m_eventLogManager != null)
                    {
                        ((System.IDisposable)m_eventLogManager).Dispose();
                        m_eventLogManager = null;
                    }
                }
            }
            finally
            {
                base.Dispose( disposing );
            }
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "WorkstationAgent";
        }
    }
    #endregion
}
