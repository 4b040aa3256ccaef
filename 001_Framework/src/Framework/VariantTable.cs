/*
 * Stores values of several types in one string-keyed table, wrapping each in a VariantValue. The
 * dictionary is created only on the first set. Until then Contains returns false and every getter
 * returns its default. A key holds one value at a time, and setting it again with any type
 * replaces that value. Numeric setters write lValue, while the string and object setters write
 * oValue.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Framework
{
    public class VariantTable
    {
        Dictionary<string, VariantValue> m_Table;
        /// <summary>
        /// Lazy creation: tables that are never written allocate nothing.
        /// </summary>
        void CreateTableIfNot()
        {
            if (m_Table == null)
                m_Table = new Dictionary<string, VariantValue>();
        }
        public bool Contains(string key)
        {
            if (m_Table == null)
                return false;
            return m_Table.ContainsKey(key);
        }
        public void SetInt(string key, int value)
        {
            CreateTableIfNot();
            // The int is cast to uint before widening, so SetInt(-1) stores 4294967295 in lValue,
            // and GetLong on that key returns that number.
            m_Table[key] = new VariantValue { lValue = (uint)value, };
        }
        public int GetInt(string key, int @default = 0)
        {
            VariantValue value;
            if (m_Table != null && m_Table.TryGetValue(key, out value))
            {
                return value.iValue;
            }
            return @default;
        }
        public void SetLong(string key, long value)
        {
            CreateTableIfNot();
            m_Table[key] = new VariantValue { lValue = value, };
        }
        public long GetLong(string key, long @default = 0)
        {
            VariantValue value;
            if (m_Table != null && m_Table.TryGetValue(key, out value))
            {
                return value.lValue;
            }
            return @default;
        }
        public void SetFloat(string key, float value)
        {
            CreateTableIfNot();
            VariantValue valueUnion = new VariantValue { fValue = value, };
            // The float goes into a temporary value through fValue, is read back through iValue,
            // and is stored as an unsigned value in lValue, the same path that SetInt takes.
            m_Table[key] = new VariantValue { lValue = (uint)valueUnion.iValue, };
        }
        public float GetFloat(string key, float @default = 0)
        {
            VariantValue value;
            if (m_Table != null && m_Table.TryGetValue(key, out value))
            {
                return value.fValue;
            }
            return @default;
        }
        public void SetString(string key, string value)
        {
            CreateTableIfNot();
            // Strings share oValue with SetObject, so GetObject also returns them.
            m_Table[key] = new VariantValue { oValue = value, };
        }

        public string GetString(string key, string @default = "")
        {
            VariantValue value;
            if (m_Table != null && m_Table.TryGetValue(key, out value))
            {
                return (string)value.oValue;
            }
            return @default;
        }
        public void SetObject(string key, object value)
        {
            CreateTableIfNot();
            // Replaces whatever the key held before, whatever its type.
            m_Table[key] = new VariantValue { oValue = value };
        }
        public object GetObject(string key, object @default)
        {
            VariantValue value;
            if (m_Table != null && m_Table.TryGetValue(key, out value))
            {
                // GetObject has no implicit default; callers must give a fallback for missing
                // keys.
                return value.oValue;
            }
            return @default;
        }
        public void Clear()
        {
            // Empties the table but keeps the dictionary allocated for reuse.
            if (m_Table != null)
                m_Table.Clear();
        }
    }
}
