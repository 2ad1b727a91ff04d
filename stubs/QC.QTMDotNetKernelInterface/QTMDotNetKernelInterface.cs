// Stand-in for the test manager's kernel interface (assembly QC.QTMDotNetKernelInterface). The test
// manager itself is not available here; this holds only what SwDownload compiles against: the test
// and parameter attributes, the process-wide global variables, debug output and the error code.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace QC.QTMDotNetKernelInterface
{
    public enum ParameterIOType { In, Out, Input, Output }

    public enum DisplayHints { NONE, DropDown }

    [AttributeUsage(AttributeTargets.Class)]
    public class QTMTestClassAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class QTMTestAttribute : Attribute
    {
        public string Description { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method, AllowMultiple = true)]
    public class QTMParameterAttribute : Attribute
    {
        public QTMParameterAttribute()
        {
        }

        public QTMParameterAttribute(ParameterIOType ioType)
        {
            IOType = ioType;
        }

        public ParameterIOType IOType { get; set; }
        public string TestList { get; set; }
        public string Description { get; set; }
        public string DefaultValue { get; set; }
        public int NumberOfElements { get; set; }
        public string ArgumentName { get; set; }
        public DisplayHints DisplayHint { get; set; }
        public string Constraints { get; set; }
    }

    /// <summary>
    /// One table of named values for the whole process; a name never set reads as "".
    /// </summary>
    public static class GlobalVariable
    {
        static readonly Dictionary<string, string> variables = new Dictionary<string, string>();

        public static void GetGlobalVariable(string name, out string value)
        {
            lock (variables)
            {
                if (!variables.TryGetValue(name, out value))
                    value = "";
            }
        }

        public static void SetGlobalVariable(string name, string value)
        {
            lock (variables)
            {
                variables[name] = value;
            }
        }
    }

    public static class DebugMessage
    {
        public static void Write(string category, string text)
        {
            Console.WriteLine("[" + category + "] " + text);
        }

        public static void Write(string category, string text, TraceLevel level)
        {
            Write(category, text);
        }
    }

    public static class QTMInfo
    {
        public static string ErrorCode { get; private set; }

        public static void SetErrorCode(string code)
        {
            ErrorCode = code;
            Console.WriteLine("[ErrorCode] " + code);
        }
    }
}
