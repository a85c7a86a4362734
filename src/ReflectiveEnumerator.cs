/*
 * Finds types assignable to T that can be created, across every assembly loaded in the current
 * AppDomain, and can instantiate each of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace dalnefen.Toolkit14
{
	public class ReflectiveEnumerator
	{
		public static IEnumerable<T> CreateEnumerableOfTypeInstance<T>(Func<Type, bool> predicate = null, params object[] constructorArgs) where T : class
		{
			var types = GetEnumerableOfTypes<T>(predicate);
			var results = new List<T>();
			foreach (var item in types)
			{
				// Every type gets the same constructorArgs; Activator throws if one type lacks a
				// matching constructor, and that ends the whole call.
				results.Add((T)Activator.CreateInstance(item, constructorArgs));
			}
			return results;
		}
		public static IEnumerable<Type> GetEnumerableOfTypes<T>(Func<Type, bool> predicate = null) where T : class
		{
			var types = AppDomain.CurrentDomain.GetAssemblies().SelectMany(s => s.GetTypes());

			// The query is lazy, so the predicate runs only when the result is enumerated.
			types = types.Where(c => predicate == null || predicate(c));
			if (typeof(T).IsInterface)
			{
				// Abstract classes are left out, as they cannot be created.
				types = types.Where(t => typeof(T).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract);
			}
			else
			{
				// IsSubclassOf is false for T itself, so for a class only derived types are
				// returned.
				types = types.Where(t => t.IsClass && !t.IsAbstract && t.IsSubclassOf(typeof(T)));
			}
			return types;
		}
	}

}
