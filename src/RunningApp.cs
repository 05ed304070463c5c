/*
 * Carries a running program's Exe, Path, Name and Windowed values.
 */
using System.IO;

namespace BrasaVel
{
    public class RunningApp
    {
        public string Exe;
        public string Path;
        public string Name;
        public bool Windowed;
    }
}
