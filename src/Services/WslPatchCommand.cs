/*
 * Maps Windows drive paths, WSL UNC paths and native rooted paths to an optional WSL distribution
 * plus a Linux path. Create resolves the project and patch paths, rejects two different
 * distributions, and builds a wsl.exe start info that runs git apply or patch, optionally as a dry
 * check.
 */
using System.Diagnostics;

namespace Sm64DecompLevelViewer.Services;

public static class WslPatchCommand
{
    public static (string? Distribution, string Path) Resolve(string path)
    {
        var normalized=path.Replace('\\','/');
        // Off Windows the shell runs on the same host, so a rooted path is already its own location.
        if(!OperatingSystem.IsWindows()&&normalized.StartsWith('/'))return (null,normalized);
        if(normalized.StartsWith("//wsl.localhost/",StringComparison.OrdinalIgnoreCase)||normalized.StartsWith("//wsl$/",StringComparison.OrdinalIgnoreCase))
        {
            // For "//wsl$/Ubuntu/home/u/sm64", directoryStart is 7 and pathStart is 13, giving
            // ("Ubuntu", "/home/u/sm64").
            int directoryStart=normalized.IndexOf('/',2)+1;
            int pathStart=normalized.IndexOf('/',directoryStart);
            if(pathStart<0)throw new ArgumentException("select a project directory inside the wsl distribution");
            return (normalized[directoryStart..pathStart],normalized[pathStart..]);
        }
        if(normalized.Length>=3&&char.IsLetter(normalized[0])&&normalized[1]==':'&&normalized[2]=='/')
        {
            char drive=char.ToLowerInvariant(normalized[0]);
            // "C:/x/y" becomes "/mnt/c/x/y".
            return (null,$"/mnt/{drive}{normalized[2..]}");
        }
        throw new ArgumentException("unsupported project or patch path: "+path);
    }

    public static ProcessStartInfo Create(string projectRoot,string patchPath,bool git,bool check)
    {
        var project=Resolve(projectRoot); var patch=Resolve(patchPath);
        if(project.Distribution is not null&&patch.Distribution is not null&&!string.Equals(project.Distribution,patch.Distribution,StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("the patch and project must be accessible from the same wsl distribution");
        var psi=new ProcessStartInfo("wsl.exe"){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
        // Without --distribution, wsl.exe uses its default distribution, as for drive paths.
        var distribution=project.Distribution??patch.Distribution;
        if(distribution is not null){psi.ArgumentList.Add("--distribution");psi.ArgumentList.Add(distribution);}
        psi.ArgumentList.Add("--exec");
        // In git mode "--" stops option parsing before the patch path. In patch mode --forward
        // skips patches that are already applied, and the empty placeholder used when not checking
        // is dropped below.
        var arguments=git?new[]{"git","-C",project.Path,"apply",check?"--check":"--verbose","--",patch.Path}
           :new[]{"patch","--batch","--forward","-p1","-d",project.Path,"-i",patch.Path,check?"--dry-run":""};
        foreach(var value in arguments.Where(v=>v.Length>0))psi.ArgumentList.Add(value);
        return psi;
    }
}
