using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using QC.QTMDotNetKernelInterface;
using Xunit;

// The phone stand-in and the global variables are one per process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SwDownload.Tests
{
    /// <summary>
    /// Folders and files the tests make for the test classes to work on.
    /// </summary>
    static class TestFiles
    {
        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "swdl_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string Write(string folder, string name, string text)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        public static string Write(string folder, string name, int size, byte seed)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)(i * 7 + seed)).ToArray());
            return path;
        }

        /// <summary>
        /// A rawprogram file with one program element per "file@sector" entry.
        /// </summary>
        public static string Rawprogram(string folder, string name, params string[] entries)
        {
            string programs = string.Concat(entries.Select(e => string.Format(
                "<program SECTOR_SIZE_IN_BYTES=\"512\" filename=\"{0}\" label=\"{0}\" num_partition_sectors=\"64\" physical_partition_number=\"0\" start_sector=\"{1}\"/>\n",
                e.Split('@')[0], e.Split('@')[1])));
            return Write(folder, name, "<?xml version=\"1.0\" ?>\n<data>\n" + programs + "</data>\n");
        }

        public static void UseBuildFolder(string folder)
        {
            GlobalVariable.SetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", folder);
        }

        /// <summary>
        /// A test-class instance with its input parameters at their defaults, as the host creates it.
        /// </summary>
        public static T HostInstance<T>() where T : new()
        {
            T instance = new T();
            foreach (PropertyInfo property in typeof(T).GetProperties())
            {
                QTMParameterAttribute parameter = (QTMParameterAttribute)Attribute.GetCustomAttribute(property, typeof(QTMParameterAttribute));
                if (parameter != null && property.CanWrite && !string.IsNullOrEmpty(parameter.DefaultValue)
                    && parameter.IOType != ParameterIOType.Out && parameter.IOType != ParameterIOType.Output)
                {
                    Type type = property.PropertyType;
                    property.SetValue(instance, type.IsEnum ? Enum.Parse(type, parameter.DefaultValue)
                        : Convert.ChangeType(parameter.DefaultValue, type, CultureInfo.InvariantCulture), null);
                }
            }
            return instance;
        }

        /// <summary>
        /// What the action writes to the debug window and the callbacks (standard output).
        /// </summary>
        public static string Output(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }
    }

    /// <summary>
    /// One SwDownloadTest as the host creates it, on a new build folder; the phone is left
    /// disconnected.
    /// </summary>
    public abstract class PhoneTests : IDisposable
    {
        protected readonly SwDownloadTest test = TestFiles.HostInstance<SwDownloadTest>();
        protected readonly string folder = TestFiles.NewFolder();

        protected PhoneTests()
        {
            TestFiles.UseBuildFolder(folder);
        }

        public void Dispose()
        {
            test.DisconnectFromAllServers();
        }
    }
}
