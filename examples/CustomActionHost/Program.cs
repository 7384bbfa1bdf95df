// Plays the installer's part: calls one custom action of the library by class and method name.
//   CustomActionHost.exe [NAME=VALUE ...] Class.Method [argument ...]
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using MinoNex.Managed.Code;

namespace CustomActionHost
{
    public static class Program
    {
        // The installer session's handle; the msi stand-in keeps the session's property table.
        static readonly IntPtr Session = new IntPtr(1);

        public static int Main(string[] args)
        {
            int first = 0;
            // Leading NAME=VALUE arguments are counted as properties until one has no '=' after
            // its first character or has a dot before its first '='. For example, "X=1
            // Global.DeleteFile a" gives first = 1, and "A.B=1" is taken as the method name.
            while (first < args.Length && args[first].IndexOf('=') > 0 && !args[first].Substring(0, args[first].IndexOf('=')).Contains("."))
                first++;
            if (first == args.Length || args[first].IndexOf('.') < 1)
            {
                Console.Error.WriteLine("usage: CustomActionHost.exe [NAME=VALUE ...] Class.Method [argument ...]");
                return 2;
            }
            try
            {
                // Properties are set before the method is found or invoked, so the action can read
                // them through the session handle.
                for (int i = 0; i < first; i++)
                {
                    int eq = args[i].IndexOf('=');
                    // Everything after the first '=' is the value, so "A=b=c" sets A to "b=c".
                    Cyrarix.MsiSetProperty(Session, args[i].Substring(0, eq), args[i].Substring(eq + 1));
                }
                // Only the first two dot-separated parts are used, so "Global.X.Y" looks for
                // method X.
                string[] name = args[first].Split('.');
                string[] arguments = args.Skip(first + 1).ToArray();
                Type type = typeof(Global).Assembly.GetType(typeof(Global).Namespace + "." + name[0]);
                // The first public method with that name whose argument count fits wins, so among
                // overloads reflection's order decides.
                MethodInfo method = type == null || !type.IsPublic ? null : type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance)
                    .FirstOrDefault(m => m.Name == name[1] && Takes(m, arguments.Length));
                if (method == null)
                    throw new MissingMethodException("no public method " + args[first] + " takes " + arguments.Length + " argument(s)");
                ParameterInfo[] parameters = method.GetParameters();
                object[] values = new object[parameters.Length];
                int next = 0;
                // Each IntPtr parameter gets the session handle and uses no argument. Other
                // parameters take the arguments in order, converted with the invariant culture,
                // and any left over get their default value.
                for (int i = 0; i < parameters.Length; i++)
                {
                    Type t = parameters[i].ParameterType;
                    if (t == typeof(IntPtr)) values[i] = Session;
                    else if (next < arguments.Length) values[i] = Convert.ChangeType(arguments[next++], t, CultureInfo.InvariantCulture);
                    else values[i] = parameters[i].DefaultValue;
                }
                // An instance method runs on a new object, which needs a public parameterless
                // constructor.
                object target = method.IsStatic ? null : Activator.CreateInstance(type);
                object result = method.Invoke(target, values);
                Console.WriteLine(method.ReturnType == typeof(void) ? "void" : result ?? "null");
                return 0;
            }
            catch (Exception exception)
            {
                // Invoke wraps an action's exception in TargetInvocationException, so the loop
                // prints the innermost exception's message.
                while (exception is TargetInvocationException && exception.InnerException != null)
                    exception = exception.InnerException;
                Console.WriteLine(exception.Message);
                return 1;
            }
        }

        // The arguments fill the parameters that are not the session handle, up to the optional ones.
        static bool Takes(MethodInfo method, int count)
        {
            // For (IntPtr, string, int = 5), two parameters remain, so a count of 1 or 2 fits and
            // 0 or 3 does not.
            ParameterInfo[] parameters = method.GetParameters().Where(p => p.ParameterType != typeof(IntPtr)).ToArray();
            return count <= parameters.Length && count >= parameters.Count(p => !p.IsOptional);
        }
    }
}
