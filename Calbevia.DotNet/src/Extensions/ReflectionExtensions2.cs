/*
 * Reflection helpers that call non-public methods, read or set non-public fields and properties,
 * and build objects through non-public constructors. The member lookups return null, or do
 * nothing, when the member is missing instead of throwing.
 */
using System;
using System.Reflection;

namespace Calbevia.DotNet.Extensions
{
	public static class ReflectionExtensions2
	{
		public static object call(this object o, string methodName, params object[] args)
		{
			var mi = o.GetType().GetMethod(methodName, BindingFlags.NonPublic | BindingFlags.Instance);
			// A null result means there is no such non-public instance method, or the method
			// returned null or void. Public methods are never found.
			return (null == mi) ? null : mi.Invoke(o, args);
		}

		public static object call(Type type, string methodName, params object[] args)
		{
			var mi = type.GetMethod(methodName, BindingFlags.NonPublic | BindingFlags.Static);
			// The static variant passes null as the target, and only non-public static methods
			// match.
			return (null == mi) ? null : mi.Invoke(null, args);
		}

		public static object getPropValue(this object o, string propName)
		{
			var pi = o.GetType().GetProperty(propName, BindingFlags.NonPublic | BindingFlags.Instance);
			return (null == pi) ? null : pi.GetValue(o, BindingFlags.NonPublic | BindingFlags.Instance, null, null, null);
		}

		public static object getFieldValue(this object o, string fieldName)
		{
			var fi = o.GetType().GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Instance);
			return (null == fi) ? null : fi.GetValue(o);
		}

		public static void setFieldValue(this object o, string fieldName, object value)
		{
			var fi = o.GetType().GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Instance);
			// A missing field leaves the object unchanged, and nothing tells the caller.
			if (null != fi)
			{
				fi.SetValue(o, value);
			}
		}

		public static object getFieldValue(Type type, string fieldName)
		{
			var fi = type.GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Static);
			return (null == fi) ? null : fi.GetValue(null);
		}


		public static T createInstance<T>(params object[] args)
		{
			Type type = typeof(T);
			// false keeps the type-name match case-sensitive, and args select the non-public
			// instance constructor whose parameters fit.
			return (T)type.Assembly.CreateInstance(
				type.FullName,
				false,
				BindingFlags.Instance | BindingFlags.NonPublic,
				null,
				args,
				null,
				null
			);
		}
	}
}
