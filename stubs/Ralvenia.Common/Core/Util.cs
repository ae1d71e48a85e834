// Replacement for the maker's utility classes (Ralvenia.Common.Core.Util), written for this program.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Ralvenia.Common.Core.Logging;

namespace Ralvenia.Common.Core.Util
{
    /// <summary>Culture-invariant text for values sent to clients and written to files.</summary>
    public static class StringUtils
    {
        public static string ToString(int value) => value.ToString(CultureInfo.InvariantCulture);

        /// <summary>Round-trip form, read back by NumberUtils.ConvertToSingle.</summary>
        public static string ToString(float value) => value.ToString("R", CultureInfo.InvariantCulture);

        /// <summary>Round-trip form, read back by NumberUtils.ConvertToDouble.</summary>
        public static string ToString(double value) => value.ToString("R", CultureInfo.InvariantCulture);

        /// <summary>"True" or "False", which bool.Parse and NumberUtils.ConvertToBoolean read back.</summary>
        public static string ToString(bool value) => value ? "True" : "False";

        /// <summary>Digits only (yyyyMMddHHmmssfff), so the text is usable as a tool and file name.</summary>
        public static string ToString(DateTime value) => value.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);

        /// <summary>1-based position of <paramref name="find"/> in <paramref name="text"/>, 0 when absent.</summary>
        public static int InStr(string text, string find) => (text ?? string.Empty).IndexOf(find, StringComparison.Ordinal) + 1;
    }

    /// <summary>Tolerant culture-invariant parsing (unreadable text gives 0) and bool/number conversions.</summary>
    public static class NumberUtils
    {
        public static bool ConvertToBoolean(this int value) => value != 0;

        public static bool ConvertToBoolean(this float value) => value != 0;

        /// <summary>Accepts "true"/"false" in any case, otherwise any non-zero number is true.</summary>
        public static bool ConvertToBoolean(this string value) =>
            bool.TryParse(value?.Trim(), out bool result) ? result : ConvertToDouble(value) != 0;

        public static double ConvertToDouble(this string value) =>
            double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double result) ? result : 0;

        public static int ConvertToInteger(this bool value) => value ? 1 : 0;

        /// <summary>Whole numbers are read exactly, decimals are rounded.</summary>
        public static int ConvertToInteger(this string value) =>
            int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result) ? result : (int)Math.Round(ConvertToDouble(value));

        public static short ConvertToShort(this bool value) => (short)(value ? 1 : 0);

        public static float ConvertToSingle(this string value) => (float)ConvertToDouble(value);
    }

    /// <summary>File helpers that create missing target folders and ignore missing files on copy and delete.</summary>
    public static class FileUtils
    {
        /// <summary>Copies a file, overwriting the target; a missing source (an optional file) is skipped.</summary>
        public static void CopyFile(string source, string destination)
        {
            if (!File.Exists(source))
                return;
            CreateParent(destination);
            File.Copy(source, destination, true);
        }

        /// <summary>Copies the files of a folder, and of its subfolders when recursive, overwriting targets.</summary>
        public static void CopyFilesRecursively(string sourceDir, string destinationDir, bool recursive = true)
        {
            Directory.CreateDirectory(destinationDir);
            foreach (string file in Directory.GetFiles(sourceDir))
                File.Copy(file, Path.Combine(destinationDir, Path.GetFileName(file)), true);
            if (recursive)
                foreach (string dir in Directory.GetDirectories(sourceDir))
                    CopyFilesRecursively(dir, Path.Combine(destinationDir, Path.GetFileName(dir)));
        }

        /// <summary>Deletes a folder with its contents.</summary>
        public static void DeleteDirectory(string path)
        {
            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }

        public static void DeleteFile(string path)
        {
            if (File.Exists(path))
                File.Delete(path);
        }

        public static string GetAssemblyDirectory(Assembly assembly) => Path.GetDirectoryName(assembly.Location);

        /// <summary>A new unique file name in the temporary folder, ending in <paramref name="extension"/>.</summary>
        public static string GetTempFile(string extension) => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);

        /// <summary>Writes the text as UTF-8, replacing the file.</summary>
        public static void WriteAllText(string path, string text)
        {
            CreateParent(path);
            File.WriteAllText(path, text);
        }

        private static void CreateParent(string path) => Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
    }

    public static class NameGeneratorUtil
    {
        /// <summary>
        /// Returns baseName + suffix when it is not in use (and alwaysNumber is false), otherwise the first
        /// free baseName + separator + n + suffix for n = 1, 2, ...
        /// </summary>
        public static string Generate(string baseName, string separator, string suffix, Func<string, bool> isInUse, bool alwaysNumber)
        {
            string name = alwaysNumber ? null : baseName + suffix;
            for (int n = 1; name == null || isInUse(name); n++)
                name = baseName + separator + StringUtils.ToString(n) + suffix;
            return name;
        }
    }

    public static class StringBuilderExtensions
    {
        /// <summary>Appends the line ended by CR LF on every platform.</summary>
        public static StringBuilder AppendLineWithUniformEnding(this StringBuilder builder, string line) => builder.Append(line).Append("\r\n");
    }

    /// <summary>Runs one job at a time on a background thread; a job that throws is logged.</summary>
    public class BackgroundExecutor
    {
        private readonly ILogSource logSource;
        private int running;

        public BackgroundExecutor(ILogService logService)
        {
            logSource = logService.GetLogSource(nameof(BackgroundExecutor));
        }

        /// <summary>True from BeginInvoke until the job has ended.</summary>
        public bool IsRunning => Volatile.Read(ref running) == 1;

        /// <summary>Starts the job; throws InvalidOperationException while another one runs.</summary>
        public void BeginInvoke(Action action)
        {
            if (Interlocked.Exchange(ref running, 1) == 1)
                throw new InvalidOperationException("A background job is already running.");

            new Thread(() =>
            {
                try { action(); }
                catch (Exception ex) { logSource.Log(ex); }
                finally { Volatile.Write(ref running, 0); }
            }) { IsBackground = true }.Start();
        }
    }
}
