/*
 * Enumerations for the install wizard: pages lists the wizard's page identifiers from welcome to
 * finish, and DownloadFileType has a single downloadable file kind.
 */
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.Win32;
using InstallWizard.Controls;
using Alnotor.Infrastructure;

namespace InstallWizard.SampleWizard
{
    internal enum pages
    {
        Welcome,
        License,
        SelectGroupConfType,
        SelectProductConfType,
        SelectProductType,
        SelectWorkScheme,
        SelectTSDConnectionType,
        MobileSMARTS,
        Finish
    }

    public enum DownloadFileType
    {
        MobileSmartsPlatform
    }
}
