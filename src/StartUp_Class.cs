/*
 * Load and unload entry point for AutoCAD: StartUp_Class_0 is the IExtensionApplication, and it
 * hands off to StartUp_Class_1. On load, the shared-assembly patch runs first. Init then activates
 * four helper libraries with the product key, builds the license object once, prints a banner and
 * calls AcDbCommands.Initialize, which reads IsLicenseValid. On unload, Termi calls
 * AcDbCommands.Terminate.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

public class StartUp_Class_0 : IExtensionApplication
{
    void Autodesk.AutoCAD.Runtime.IExtensionApplication.Initialize()
    {
        LoadSharedAssemblies.LoadSharedDlls.Patch(
            AppDomain.CurrentDomain,
            System.Reflection.Assembly.GetExecutingAssembly()
        );
        StartUp_Class_1.Init();
    }

    void Autodesk.AutoCAD.Runtime.IExtensionApplication.Terminate()
    {
        StartUp_Class_1.Termi();
    }
}

public class StartUp_Class_1
{
    /// <summary>
    /// Created once in Init and read by IsLicenseValid, so it must be set before
    /// AcDbCommands.Initialize runs.
    /// </summary>
    internal static FENROTOR_World.License ActiveLicense;

    private static Microsoft.VisualBasic.ApplicationServices.AssemblyInfo GetAssemblyInfo()
    {
        return new Microsoft.VisualBasic.ApplicationServices.AssemblyInfo(System.Reflection.Assembly.GetExecutingAssembly());
    }

    //---------------------------------------------------------------------------------
    public static void Terminate()
    {
    }


    //---------------------------------------------------------------------------------
    public static void Init()
    {
        JTBW_AutoCAD.Commons1.Activate(Localization.Messages.ProductKey());
        JTBW_AutoCAD.Commons2.Activate(Localization.Messages.ProductKey());
        Toolbox.Commons1.Activate(Localization.Messages.ProductKey());
        Toolbox.Commons2.Activate(Localization.Messages.ProductKey());

        // A second call to Init returns here, which also skips the banner and the second
        // AcDbCommands.Initialize.
        if (ActiveLicense != null)
        {
            return;
        }

        FENROTOR_World.LicenseOptions licenseOptions = new FENROTOR_World.LicenseOptions();
        licenseOptions.iCode = Localization.Messages.LicenseCode();
        licenseOptions.ProductName = GetAssemblyInfo().ProductName;
        licenseOptions.ProductVersion = GetAssemblyInfo().Version;
        licenseOptions.AcadAppCOM = Application.AcadApplication;
        licenseOptions.SpecialKey = Localization.Messages.SpecialKey();
        licenseOptions.TrialMode = FENROTOR_World.License.TrialMode.PerSession;
        licenseOptions.TrialLimit = 15;
        licenseOptions.AlternativeMessage1 = Localization.Messages.TrialMessage();
        string sApplicationPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
        licenseOptions.AppPath = System.IO.Path.GetDirectoryName(sApplicationPath);
        // All options are set before NewLicense is called, including the COM application object
        // and the folder of this assembly.
        ActiveLicense = FENROTOR_World.License.NewLicense(licenseOptions, Localization.Messages.ProductKey());
        ShowBanner();

        // AcDbMgd Initialization
        FENROTOR.AcDbMgd.AcDbCommands.Initialize();
    }
    
    private static void ShowBanner()
    {
        Editor ed = JTBW_AutoCAD.Commons1.ThisEditor();
        Microsoft.VisualBasic.ApplicationServices.AssemblyInfo ai = GetAssemblyInfo();

        // Display the application information.
        ed.WriteMessage(Localization.Messages.Separator());
        ed.WriteMessage(Localization.Messages.NewLine() + ai.ProductName + Localization.Messages.VersionLabel() + ai.Version.ToString() + Localization.Messages.CompanyLabel() + ai.CompanyName + Localization.Messages.NewLine());
        ed.WriteMessage(Localization.Messages.Separator());
    }

    internal static bool IsLicenseValid()
    {
        int _delayTime = 0;
        // _delayTime receives a value by ref, but this method ignores it; only the returned
        // string, compared with ExpectedCheckValue, decides the result.
        if (ActiveLicense.CheckLicenseOrTrial(false, ref _delayTime, false) == ExpectedCheckValue)
        {
            return true;
        }
        else
        {
            return false;
        }
    }

    public static void Termi()
    {
        // AcDbMgd Terminalization
        FENROTOR.AcDbMgd.AcDbCommands.Terminate();
    }

    /// <summary>
    /// As a static field initializer, this runs before the class's first use, so it is set before
    /// IsLicenseValid reads it.
    /// </summary>
    internal static string ExpectedCheckValue = Localization.Messages.LicenseOkValue();
}
