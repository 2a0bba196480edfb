/*
 * Keeps a status string as a search filter value, and the fallback display shows that same string.
 */
using System;
using VideoOS.Platform.Search.FilterValues;

namespace RenviLor.SearchAgent
{
    /// <summary>
    /// Status text shown by FSA_StatusFilterEditControl; every assignment raises StatusChanged.
    /// </summary>
    public class FilterValue_Status : FilterValueBase
    {
        private string _value = "";

        public string Value
        {
            get { return _value; }
            // Only code in the same assembly can set the value, so outside code can read the
            // status but cannot raise the event.
            internal set
            {
                _value = value;
                StatusChanged?.Invoke(value);
            }
        }

        public event Action<string> StatusChanged;

        public override string FallbackDisplayValue()
        {
            return Value;
        }
    }
}
