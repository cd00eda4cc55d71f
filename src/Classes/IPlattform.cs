namespace MobileKasseReports.Classes
{
    // Schnittstellen zur Plattform; die Android-Umsetzungen liegen in Droid/ und werden über
    // DependencyService geholt.

    public interface IPlatformPathInfo
    {
        string GetExternalCacheDir();
    }

    public interface IAppVersion
    {
        string GetVersion();
        decimal GetBuild();
    }

    public interface ICloseApplication
    {
        void closeApplication();
    }

    /// <summary>
    /// Nur unter iOS: Pfad der Datenbank im Ordner der App.
    /// </summary>
    public interface IFileHelper
    {
        string GetLocalFilePath(string filename);
    }
}
