using System;
using System.Collections.Generic;
namespace Torrenex
{
	public class StaticPool
	{
		Dictionary<string, IStatic> m_mapInstance;
		private static StaticPool m_s_instance;
		StaticPool()
		{
			m_mapInstance = new Dictionary<string, IStatic>();
		}
		public static StaticPool GetInstance()
		{
			if (m_s_instance == null)
			{
				m_s_instance = new StaticPool();
			}
			return m_s_instance;
		}
		public static T Get<T>() where T : IStatic, new()
		{
			Type type = typeof(T);
			var inst = StaticPool.GetInstance();
			string className = type.FullName;
			IStatic t = null;
			// Entries are keyed by the type's full name, so types of the same Name in other
			// namespaces get entries of their own.
			if (!inst.m_mapInstance.ContainsKey(className))
			{
				// For a reference type default(T) is null, so a new instance is created; Parse
				// runs once, before caching.
				t = default(T);
				if (t == null)
				{
					t = new T();
				}
				t.Parse();
				inst.m_mapInstance.Add(className,t);
			}
			else
			{
				t = inst.m_mapInstance[className];
			}
			return (T)t;
		}
		
	}
	
}
