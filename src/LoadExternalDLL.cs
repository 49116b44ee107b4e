/*
 * Loads an assembly from a file path by reflection and calls a named parameterless static method
 * on a named type. It returns the object that method produces and passes the type back through the
 * ref parameter.
 */
using System;
using System.Data.SqlClient;

namespace Raldator.LibUtils
{
	public class LoadExternalDLL
	{
		protected static System.Reflection.Assembly LoadedAssembly;

		public static object LoadDLL(string _sDllFullName, string _sType, string _sGetInstanceOf, ref Type type)
		{
			FenveviaTracer.Trace("(_sDllFullName={0}, _sType={1}, _sGetInstanceOf={2})", _sDllFullName, _sType, _sGetInstanceOf);
			System.Reflection.MethodInfo method = null;
			object oReturn = null;

			try
			{
				// The last loaded assembly is kept in the static field and reused while the
				// requested path equals its Location. A different path loads a new assembly and
				// replaces it. Any failure is logged and gives null.
				if (LoadedAssembly == null || LoadedAssembly.Location != _sDllFullName)
				{
					LoadedAssembly = System.Reflection.Assembly.LoadFile(_sDllFullName);
				}

				type = LoadedAssembly.GetType(_sType);
				method = type.GetMethod(_sGetInstanceOf);
				oReturn = method.Invoke(null, new object[] { });
			}
			catch (Exception ex)
			{
				FenveviaTracer.Error(ex);
				oReturn = null;
			}

			FenveviaTracer.Trace((oReturn == null) ? "Returned empty Dll Object" : "Returned instance of the requested object");
			return oReturn;
		}
	}
}
