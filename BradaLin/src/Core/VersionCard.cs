namespace BradaLin.Core;

/// <summary>The files a version card can fetch.</summary>
public static class VersionCard
{
    // When the list names files, each card offers what it names; otherwise the version key itself
    // is the installer to fetch and there is no portable build.
    public static (string Installer, string Portable) Files(Option option, bool namesFiles) =>
        namesFiles ? (option.InstallerId, option.PortableId) : (option.Key, "");

    public static bool NamesFiles(List<Option> options) =>
        options.Any(option => option.InstallerId.Length > 0 || option.PortableId.Length > 0);
}
