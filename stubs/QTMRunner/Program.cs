// Stand-in for the test-manager host that loads SwDownload.dll. The real host is not available here;
// this does only the host's part: it creates one instance of a [QTMTestClass] class, sets its
// [QTMParameter] defaults and the given values, runs the named tests in order on that instance, as a
// test sequence does, and prints what each returned.
//
// mono QTMRunner.exe <TestClass> [Name=Value ...] <Test> [Name=Value ...] [<Test> [Name=Value ...] ...]
//   GV:NAME=Value  sets a global variable before the next test
//   Name=Value     after a test whose method has an argument Name, is that argument; otherwise sets
//                  the property Name before the next test, or else is an argument of the test it follows
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using QC.QTMDotNetKernelInterface;

namespace QTMRunner
{
    class Program
    {
        class Step
        {
            public string Test;
            public List<KeyValuePair<string, string>> Settings = new List<KeyValuePair<string, string>>();
            public Dictionary<string, string> Arguments = new Dictionary<string, string>();
        }

        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: QTMRunner <TestClass> [Name=Value ...] <Test> [Name=Value ...] ...");
                return 1;
            }

            Assembly library = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SwDownload.dll"));
            Type testClass = library.GetTypes().FirstOrDefault(t => t.Name == args[0] && t.IsDefined(typeof(QTMTestClassAttribute), false));
            if (testClass == null)
            {
                Console.WriteLine("No [QTMTestClass] named " + args[0]);
                return 1;
            }

            object instance = Activator.CreateInstance(testClass);
            SetDefaults(instance);

            bool allPassed = true;
            foreach (Step step in Parse(testClass, args.Skip(1)))
            {
                if (!Apply(instance, step))
                    allPassed = false;
                else if (step.Test != null)
                    allPassed &= Run(instance, step);
            }
            return allPassed ? 0 : 1;
        }

        /// <summary>
        /// Sets the global variables and properties that come before the step's test; a value that
        /// can't be converted is reported as an argument's is, and the test is not run.
        /// </summary>
        static bool Apply(object instance, Step step)
        {
            Type testClass = instance.GetType();
            foreach (KeyValuePair<string, string> setting in step.Settings)
            {
                try
                {
                    if (setting.Key.StartsWith("GV:"))
                        GlobalVariable.SetGlobalVariable(setting.Key.Substring(3), setting.Value);
                    else if (testClass.GetProperty(setting.Key) == null)
                        Console.WriteLine(setting.Key + " is neither a property of " + testClass.Name + " nor after a test");
                    else
                        SetProperty(instance, testClass.GetProperty(setting.Key), setting.Value);
                }
                catch (Exception e)
                {
                    ReportThrown(step.Test ?? setting.Key, e);
                    return false;
                }
            }
            return true;
        }

        static void ReportThrown(string name, Exception e)
        {
            Exception thrown = e is TargetInvocationException ? e.InnerException : e;
            Console.WriteLine(name + " threw " + thrown.GetType().Name + ": " + thrown.Message);
        }

        /// <summary>
        /// Groups the words into tests; the settings that come before a test are applied right before
        /// it runs.
        /// </summary>
        static List<Step> Parse(Type testClass, IEnumerable<string> words)
        {
            List<Step> steps = new List<Step>();
            Step next = new Step();
            Step current = null;
            foreach (string word in words)
            {
                int equals = word.IndexOf('=');
                if (equals < 0)
                {
                    next.Test = word;
                    steps.Add(next);
                    current = next;
                    next = new Step();
                    continue;
                }

                string name = word.Substring(0, equals);
                string value = word.Substring(equals + 1);
                PropertyInfo property = testClass.GetProperty(name);
                MethodInfo method = current == null ? null : testClass.GetMethod(current.Test);
                bool isArgument = method != null && method.GetParameters().Any(p => p.Name == name);
                if (!isArgument && (name.StartsWith("GV:") || (property != null && property.CanWrite) || current == null))
                    next.Settings.Add(new KeyValuePair<string, string>(name, value));
                else
                    current.Arguments[name] = value;
            }
            steps.Add(next);
            return steps;
        }

        static void SetDefaults(object instance)
        {
            foreach (PropertyInfo property in instance.GetType().GetProperties())
            {
                QTMParameterAttribute parameter = property.GetCustomAttributes(typeof(QTMParameterAttribute), false).Cast<QTMParameterAttribute>().FirstOrDefault();
                if (parameter != null && property.CanWrite && !String.IsNullOrEmpty(parameter.DefaultValue) && IsInput(parameter.IOType))
                    SetProperty(instance, property, parameter.DefaultValue);
            }
        }

        static bool IsInput(ParameterIOType ioType)
        {
            return ioType != ParameterIOType.Out && ioType != ParameterIOType.Output;
        }

        static void SetProperty(object instance, PropertyInfo property, string value)
        {
            property.SetValue(instance, Convert(value, property.PropertyType), null);
        }

        static bool Run(object instance, Step step)
        {
            MethodInfo method = instance.GetType().GetMethod(step.Test);
            if (method == null)
            {
                Console.WriteLine(step.Test + " is not a test of " + instance.GetType().Name);
                return false;
            }

            ParameterInfo[] parameters = method.GetParameters();
            object[] values = new object[parameters.Length];
            object result;
            try
            {
                for (int i = 0; i < parameters.Length; i++)
                    values[i] = ArgumentValue(method, parameters[i], step.Arguments);
                result = method.Invoke(instance, values);
            }
            catch (Exception e)
            {
                ReportThrown(step.Test, e);
                return false;
            }

            Console.WriteLine(step.Test + " returned " + result);
            for (int i = 0; i < parameters.Length; i++)
            {
                if (parameters[i].IsOut)
                    Console.WriteLine("  " + parameters[i].Name + " = " + values[i]);
            }
            foreach (PropertyInfo property in instance.GetType().GetProperties())
            {
                QTMParameterAttribute parameter = property.GetCustomAttributes(typeof(QTMParameterAttribute), false).Cast<QTMParameterAttribute>().FirstOrDefault();
                if (parameter != null && property.CanRead && !IsInput(parameter.IOType))
                    Console.WriteLine("  " + property.Name + " = " + property.GetValue(instance, null));
            }
            return result is bool && (bool)result;
        }

        /// <summary>
        /// The given value, else the [QTMParameter] default for the argument, else the C# default,
        /// else "" for strings and the type's default otherwise.
        /// </summary>
        static object ArgumentValue(MethodInfo method, ParameterInfo parameter, Dictionary<string, string> arguments)
        {
            Type type = parameter.ParameterType.IsByRef ? parameter.ParameterType.GetElementType() : parameter.ParameterType;
            string value;
            if (arguments.TryGetValue(parameter.Name, out value))
                return Convert(value, type);
            if (parameter.IsOut)
                return null;

            QTMParameterAttribute declared = method.GetCustomAttributes(typeof(QTMParameterAttribute), false).Cast<QTMParameterAttribute>().FirstOrDefault(a => a.ArgumentName == parameter.Name);
            if (declared != null && declared.DefaultValue != null)
                return Convert(declared.DefaultValue, type);
            if (parameter.HasDefaultValue)
                return parameter.DefaultValue;
            if (type == typeof(string))
                return "";
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }

        static object Convert(string value, Type type)
        {
            if (type.IsEnum)
                return Enum.Parse(type, value.Substring(value.LastIndexOf('.') + 1), true);
            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
