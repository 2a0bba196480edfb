/*
 * Holds a rule-name filter value: the rules picked, the rules seen so far, and whether matches are
 * excluded. Assigning Value or changing the scope through SetRuleScope marks a selection as
 * requested and raises the change event. AddRuleForFilter collects unique names, which
 * FireAvailableRules hands to its listener asynchronously.
 */
using System;
using System.Collections.Generic;
using VideoOS.Platform.Search.FilterValues;

namespace RenviLor.SearchAgent
{
    internal class FilterValue_Rule : FilterValueBase
    {
        #region Private Fields

        private List<string> _selectedRules;

        #endregion

        public List<string> Value
        {
            get { return _selectedRules; }
            internal set
            {
                // Any assignment, even null or the same list, marks a selection as requested and
                // raises the change event.
                _selectedRules = value;
                SelectionRequested = true;
                FireChangedEvent();
            }
        }
        public List<string> AvailableRules { get; private set; }

        public bool ExcludeRule { get; internal set; }

        public bool SelectionRequested { get; internal set; }

        internal event Action<List<string>> AvailableRulesChanged;

        private bool? _isExclusive = true;
        
        public FilterValue_Rule()
        {
            SelectionRequested = false;
        }

        public override string FallbackDisplayValue()
        {
            return "No rules available yet.";

        }
        /// <summary>
        /// The list is created on first use. Names are compared with default string equality, so
        /// only exact, case-sensitive duplicates are dropped.
        /// </summary>
        internal void AddRuleForFilter(string ruleName)
        {
            if (AvailableRules == null)
            {
                AvailableRules = new List<string>();
            }

            if (!AvailableRules.Contains(ruleName))
            {
                AvailableRules.Add(ruleName);
            }
        }

        internal void FireAvailableRules()
        {
            // The handler runs asynchronously and receives the list itself, not a copy, so later
            // adds or clears show through.
            AvailableRulesChanged?.BeginInvoke(AvailableRules, null, null);
        }

        internal event Action<bool> RuleScopeChanged;

        internal void SetRuleScope(bool? isExclusive)
        {
            // ExcludeRule follows the given scope on every call, even when the scope is unchanged,
            // and that alone raises no event.
            ExcludeRule = isExclusive == true;
            // _isExclusive starts true, so a first call with true raises nothing. For example, a
            // call with false then raises RuleScopeChanged(false), while a call with null only
            // stores null without raising anything.
            if (_isExclusive != isExclusive)
            {
                _isExclusive = isExclusive;
                if (_isExclusive != null)
                {

                    if (_isExclusive == true)
                    {
                        ExcludeRule = true;
                    }
                    else
                    {
                        ExcludeRule = false;
                    }
                    RuleScopeChanged?.Invoke(ExcludeRule);
                    SelectionRequested = true;
                    FireChangedEvent();

                }
            }
        }

        /// <summary>
        /// Both lists are emptied in place, and no change event is raised.
        /// </summary>
        internal void ClearRuleFilter()
        {
            _selectedRules?.Clear();
            AvailableRules?.Clear();
            SelectionRequested = true;
        }
    }
}
