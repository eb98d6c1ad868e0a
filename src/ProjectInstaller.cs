/*
 * Registers ServiceLVision as an automatic-start LocalSystem service for installer tools.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace ServiceLVision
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
