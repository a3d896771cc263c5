/*
 * Service installer that install tools find through RunInstaller(true). Its constructor registers
 * the process and service installers set up in the designer half.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace RalmeVik
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        #region Constructors   
        public ProjectInstaller()
        {
            InitializeComponent();
        }
        #endregion

        #region Private methods   
        private void serviceProcessInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {

        }
        #endregion
    }
}
