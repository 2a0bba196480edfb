using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using VideoOS.Platform;
using VideoOS.Platform.Search;
using VideoOS.Platform.Search.FilterConfigurations;
using VideoOS.Platform.Search.FilterValues;

namespace RenviLor.SearchAgent {
    /// <summary>
    /// Configuration without extra settings, returned by the rule filter.
    /// </summary>
    public class RuleFilterConfiguration : FilterConfigurationBase
    {
        #region Constructor
        public RuleFilterConfiguration()
        {
        }
        #endregion
    }

    /// <summary>
    ///     Custom search filter for rule names.
    /// </summary>
    internal class FSA_SearchFilter_Rule : SearchFilter
    {
        #region Public Constructors

        /// <summary>
        /// Filter that narrows search results to selected rule names.
        /// </summary>
        public FSA_SearchFilter_Rule()
        {
            Name = "Filter for specific rules";
            Description = "Drill down the results based on the Rule Name.";
            UseInlineEdit = true;
        }
        #endregion

        #region Public Methods

        /// <summary>
        ///     Creates the value.
        /// </summary>
        /// <returns>A new value object</returns>
        public override FilterValueBase CreateValue()
        {
            return new FilterValue_Rule();
        }

        /// <summary>
        ///     Gets the filter configuration.
        /// </summary>
        /// <returns>
        ///     returns new instance of <see cref="RuleFilterConfiguration" />.
        /// </returns>
        public override FilterConfigurationBase GetFilterConfiguration()
        {
            return new RuleFilterConfiguration();
        }

        /// <summary>
        ///     Resets the value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <exception cref="System.ArgumentException"></exception>
        public override void ResetValue(FilterValueBase value)
        {

            var filter = value as FilterValue_Rule;
            // The type is checked after the cast, so a wrong type throws ArgumentException instead
            // of failing on a null filter.
            if (!(value is FilterValue_Rule))
            {
                throw new ArgumentException("Does not match expected type: " + typeof(FilterValue_Rule).Name, "value");
            }
            // Clearing empties both lists in place and marks a selection request. The new list
            // assigned next fires the changed event through the Value setter.
            filter.ClearRuleFilter();
            filter.Value = new List<string>();
            return;
        }

        #endregion
    }
}
