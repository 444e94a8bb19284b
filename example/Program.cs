// The start: plays the host's part for the add-in, then the page's window.external.
// Usage: Example.exe path/to/CollaborateBrowser.addin < lines
// Each line of input, "name arg arg ...", calls that method of ScriptHelper (the last argument
// takes the rest of the line) or sets that property, and prints what comes back.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.UI;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string manifestPath = Path.GetFullPath(args[0]);
            // Only the first AddIn element under the manifest's root is used.
            XElement addIn = XDocument.Load(manifestPath).Root.Element("AddIn");
            Assembly assembly = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(manifestPath), addIn.Element("Assembly").Value));
            // With true, GetType throws when the class is missing, and CreateInstance also accepts
            // a non-public parameterless constructor.
            var application = (IExternalApplication)Activator.CreateInstance(assembly.GetType(addIn.Element("FullClassName").Value, true), true);

            var controlled = new UIControlledApplication();
            application.OnStartup(controlled);
            // True only when start-up bound this command and that binding's CanExecute handler set
            // CanExecute.
            bool canExecute = new UIApplication(controlled).CanPostCommand(RevitCommandId.LookupCommandId("ID_COLLABORATE_BROWSER"));
            Console.WriteLine("ID_COLLABORATE_BROWSER can execute: " + canExecute);

            Type helperType = assembly.GetType("Autodesk.Revit.UI.CollaborateBrowser.ScriptHelper", true);
            // GetInstance is static, so it is invoked without a target.
            object helper = helperType.GetMethod("GetInstance").Invoke(null, null);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                // At most two parts: "renameModel a b c" gives the name "renameModel" and rest "a
                // b c".
                string[] words = line.Split(new[] { ' ' }, 2);
                string rest = words.Length > 1 ? words[1] : "";
                try
                {
                    // Overloads with this name make GetMethod throw AmbiguousMatchException, which
                    // is printed as an error below.
                    MethodInfo method = helperType.GetMethod(words[0]);
                    if (method == null)
                    {
                        PropertyInfo property = helperType.GetProperty(words[0]) ?? throw new MissingMemberException("ScriptHelper", words[0]);
                        // The whole rest of the line becomes the property's value.
                        property.SetValue(helper, Convert(rest, property.PropertyType));
                        continue;
                    }
                    ParameterInfo[] parameters = method.GetParameters();
                    // Splitting into at most as many parts as there are parameters leaves the
                    // remainder in the last: "a b c" with two parameters gives "a" and "b c".
                    string[] texts = parameters.Length == 0 ? new string[0] : rest.Split(new[] { ' ' }, parameters.Length);
                    var values = new object[parameters.Length];
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        // A missing word becomes "", which stays "" for a string parameter but
                        // fails conversion for a number.
                        values[i] = Convert(i < texts.Length ? texts[i] : "", parameters[i].ParameterType);
                    }
                    object result = method.Invoke(helper, values);
                    if (method.ReturnType != typeof(void))
                    {
                        // Non-void results are printed through ToString; a null result prints as
                        // "null".
                        Console.WriteLine(result ?? "null");
                    }
                }
                catch (Exception ex)
                {
                    // Invoke wraps exceptions from the called method in TargetInvocationException,
                    // so the inner one holds the method's own message.
                    Exception cause = ex is TargetInvocationException ? ex.InnerException : ex;
                    Console.WriteLine("error: " + cause.Message);
                }
            }

            application.OnShutdown(controlled);
            return 0;
        }

        private static object Convert(string text, Type type)
        {
            // Invariant culture makes parsing independent of the machine's locale, so "1.5" always
            // reads as one and a half.
            return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
