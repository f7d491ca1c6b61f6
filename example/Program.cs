// The example host. Scripts create these libraries through COM by ProgId and call them late-bound;
// neither COM nor a script host runs here, so this program does that part and no more:
//   Example.exe <ProgId or full class name> <Method> [args...] [-- <Method> [args...]]...
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Example
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 2) {
				Console.Error.WriteLine("Usage: Example.exe <ProgId or full class name> <Method> [args...] [-- <Method> [args...]]...");
				return 2;
			}
			try {
				object oTarget = Activator.CreateInstance(FindType(args[0]));
				List<string> aCall = new List<string>();
				foreach (string sArg in args.Skip(1).Concat(new string[] { "--" })) {
					if (sArg != "--") {
						aCall.Add(sArg);
						continue;
					}
					object oResult = Call(oTarget, aCall[0], aCall.Skip(1).ToArray());
					if (oResult != null) {
						Console.WriteLine(oResult);
					}
					aCall.Clear();
				}
			} catch (Exception e) {
				while (e is TargetInvocationException && e.InnerException != null) {
					e = e.InnerException;
				}
				Console.WriteLine(e.Message);
				return 1;
			}
			return 0;
		}

		// The class whose ProgId or full name is sName, from the assemblies beside this program.
		private static Type FindType(string sName)
		{
			foreach (string sFile in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll")) {
				foreach (Type t in Assembly.LoadFrom(sFile).GetTypes()) {
					ProgIdAttribute aProgId = (ProgIdAttribute)Attribute.GetCustomAttribute(t, typeof(ProgIdAttribute));
					if (t.FullName == sName || (aProgId != null && aProgId.Value == sName)) {
						return t;
					}
				}
			}
			throw new Exception("Class " + sName + " is not found");
		}

		// Calls the first method of that name whose parameters take the arguments; a parameter with a
		// default may be left off.
		private static object Call(object oTarget, string sMethod, string[] aArgs)
		{
			foreach (MethodInfo m in oTarget.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)) {
				ParameterInfo[] aParams = m.GetParameters();
				if (!m.Name.Equals(sMethod, StringComparison.OrdinalIgnoreCase) || aArgs.Length > aParams.Length
					|| aParams.Skip(aArgs.Length).Any(p => !p.HasDefaultValue)) {
					continue;
				}
				object[] aValues = new object[aParams.Length];
				try {
					for (int i = 0; i < aParams.Length; i++) {
						aValues[i] = i < aArgs.Length ? ToType(aArgs[i], aParams[i].ParameterType) : aParams[i].DefaultValue;
					}
				} catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException || e is ArgumentException) {
					continue;
				}
				return m.Invoke(oTarget, aValues);
			}
			throw new Exception("No method " + sMethod + " takes " + aArgs.Length + " such arguments");
		}

		private static object ToType(string sValue, Type t)
		{
			if (t.IsByRef) {
				t = t.GetElementType();
			}
			if (t.IsEnum) {
				return Enum.Parse(t, sValue, true);
			}
			return Convert.ChangeType(sValue, t, CultureInfo.InvariantCulture);
		}
	}
}
