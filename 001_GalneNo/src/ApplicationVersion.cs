using System;

namespace GalneNo
{
    /// <summary>Version of this build as shown to the user and sent to the update server (major.minor.build).</summary>
    public static class ApplicationVersion
    {
        public static string Display { get; } = (typeof(ApplicationVersion).Assembly.GetName().Version ?? new Version(1, 0, 0)).ToString(3);
        /// <summary>Release date of this build: the write time of the program's own file.</summary>
        public static DateTime ReleaseDate => System.IO.File.GetLastWriteTime(typeof(ApplicationVersion).Assembly.Location);
    }
}
