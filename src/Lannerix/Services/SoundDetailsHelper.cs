/*
 * Static helpers that turn a sound's category and file path into text for display.
 */
using System.IO;

namespace Lannerix.Services
{
    public static class SoundDetailsHelper
    {
        public static string GetDescription(string category, string fileName)
        {
            return "";
        }

        public static string FormatDisplayName(string category, string fileName)
        {
            // Keeps only the part after the last directory separator, so "clips/bell.wav" becomes
            // "bell.wav".
            return System.IO.Path.GetFileName(fileName);
        }
    }
}
