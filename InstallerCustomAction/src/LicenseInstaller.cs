using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Windows.Forms;
using System.Security.AccessControl;
using System.Security.Principal;
using System.IO;
using System;

namespace InstallerCustomAction
{
    [RunInstaller(true)]
    public partial class LicenseInstaller : Installer
    {
        public LicenseInstaller()
        {
            InitializeComponent();
        }

        protected override void OnBeforeInstall(IDictionary savedState)
        {
     // Check the license key from the installation parameters
            string licenseKey = Context.Parameters["licenseKey"];

            // Check if the licenseKey is not empty
            if (!string.IsNullOrEmpty(licenseKey))
            {
                int n = 0;
                // Check if it contains the word "key"
                if (licenseKey.Contains("key"))
                {
                    try
                    {
                        //Get a number
                        n = int.Parse(System.Text.RegularExpressions.Regex.Match(licenseKey,@"\d+",
                        System.Text.RegularExpressions.RegexOptions.RightToLeft).Value);
                    }
                    catch (Exception ex) 
                    { 
                        Rollback(savedState);
                        // Throw an exception to rollback installation
                        throw new Exception("Invalid license key! Insallation will be rollback");                        
                    }
                }
                else
                {
                    Rollback(savedState);
                    // Throw an exception to rollback installation
                    throw new Exception("Invalid license key! Insallation will be rollback");
                }
            }

            // Call the base implementation
            base.OnBeforeInstall(savedState);
        }


        public override void Install(IDictionary stateSaver)
        {
            // Get the installation directory from the installation parameters
            string targetDir = Context.Parameters["targetdir"];

            // Get the license key from the installation parameters
            string licenseKey = Context.Parameters["licenseKey"];

            //Get Everyone user
            SecurityIdentifier everyoneSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            NTAccount everyone = everyoneSid.Translate(typeof(NTAccount)) as NTAccount;

            //Create a security rule
            FileSystemAccessRule accessRule = new FileSystemAccessRule(everyoneSid, FileSystemRights.Write, AccessControlType.Allow);

            // Check if the targetdir is not empty and the directory exists
            if (!string.IsNullOrEmpty(targetDir) && Directory.Exists(targetDir))
            {
                //The License path
                string licenseFilePath = Path.Combine(targetDir, "license.txt");
                // Check if the license key contains the word "key"
                if (licenseKey.Contains("key"))
                {
                    try
                    {
                        //Get a number
                        int nofUsage = int.Parse(System.Text.RegularExpressions.Regex.Match(licenseKey,@"\d+",
                        System.Text.RegularExpressions.RegexOptions.RightToLeft).Value);

                        //Write license file
                        File.WriteAllText(licenseFilePath, nofUsage.ToString());

                        //Show MessageBox for the number of usage
                        MessageBox.Show("Usage Allowed: " + nofUsage, "Usage Allowed", MessageBoxButtons.OK,
                        MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                    }
                    catch (Exception ex) { throw new Exception("Invalid license key! Insallation will be rollback"); }
                }                
                else
                {
                    // Throw an exception to rollback installation
                    throw new Exception("Invalid license key! Insallation will be rollback");
                }

                // Add the security rule to the file
                FileSecurity fileSecurity = File.GetAccessControl(licenseFilePath);
                fileSecurity.AddAccessRule(new FileSystemAccessRule(everyoneSid, FileSystemRights.Write, AccessControlType.Allow));
                File.SetAccessControl(licenseFilePath, fileSecurity);

                // Add the security rule to the directory
                DirectorySecurity dirSecurity = Directory.GetAccessControl(targetDir);
                dirSecurity.AddAccessRule(accessRule);
                Directory.SetAccessControl(targetDir, dirSecurity);
            }

            // Call the base implementation
            base.Install(stateSaver);
        }
    }
}
