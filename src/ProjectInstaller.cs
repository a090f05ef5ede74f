/*
 * Install tools find this through RunInstaller; it registers the service to run as LocalSystem and
 * start automatically.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace SMSScheduler
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
