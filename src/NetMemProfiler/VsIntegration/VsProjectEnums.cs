namespace GaltaVan.NetMemProfiler.VsIntegration
{
    /// <summary>
    /// Values of a project's "StartAction" property (VSLangProj prjStartAction).
    /// </summary>
    internal enum VsStartAction
    {
        Project = 0,
        Program = 1,
        URL = 2,
        None = 3
    }

    /// <summary>
    /// Values of a project's "ProjectType" property (VSLangProj prjProjectType).
    /// </summary>
    internal enum VsProjectType
    {
        Local = 0,
        Web = 1
    }

    /// <summary>
    /// Values of a web site's "WebSiteType" property; IISExpress is set by the profiler itself when
    /// the development server command line names IIS Express.
    /// </summary>
    internal enum VsWebSiteType
    {
        File = 0,
        LocalHost = 1,
        RemoteHost = 2,
        IISExpress = 100
    }

    /// <summary>
    /// Values of a web project's debug start action.
    /// </summary>
    internal enum VsWebStartAction
    {
        CurrentPage = 0,
        StartPage = 1,
        Program = 2,
        Url = 3,
        None = 4
    }

    /// <summary>
    /// Values of a Silverlight project's "SilverlightProject.DebugStartAction" property.
    /// </summary>
    internal enum VsSilverlightStartAction
    {
        None = -1,
        DynamicPage = 0,
        SpecificPage = 1,
        OutOfBrowser = 2
    }
}
