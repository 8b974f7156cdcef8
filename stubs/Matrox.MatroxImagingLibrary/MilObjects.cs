// Stand-in for the Matrox Imaging Library: the table of allocated objects behind the ids.
using System;
using System.Collections.Generic;

namespace Matrox.MatroxImagingLibrary
{
    internal static class MilObjects
    {
        private static readonly Dictionary<long, object> _objects = new Dictionary<long, object>();
        private static long _nextId = 0x10000;

        internal static MIL_ID Add(object o)
        {
            lock (_objects)
            {
                long id = _nextId++;
                _objects[id] = o;
                return id;
            }
        }

        internal static T Get<T>(MIL_ID id) where T : class
        {
            lock (_objects)
            {
                if (_objects.TryGetValue((long)id, out object o) && o is T t)
                {
                    return t;
                }
            }
            throw new InvalidOperationException($"MIL id {id} is not an allocated {typeof(T).Name}");
        }

        internal static T TryGet<T>(MIL_ID id) where T : class
        {
            lock (_objects)
            {
                return _objects.TryGetValue((long)id, out object o) ? o as T : null;
            }
        }

        internal static void Remove(MIL_ID id)
        {
            lock (_objects)
            {
                _objects.Remove((long)id);
            }
        }
    }
}
