using System;
using System.Diagnostics.CodeAnalysis;
using VideoOS.Platform;
using VideoOS.Platform.Search;
using VideoOS.Platform.Search.FilterConfigurations;
using VideoOS.Platform.Search.FilterValues;

namespace RenviLor.SearchAgent {
    /// <summary>
    /// Configuration without extra settings. The IVA filter also returns it when its own
    /// configuration cannot be built.
    /// </summary>
    public class StatusFilterConfiguration : FilterConfigurationBase
    {
        #region Constructor
        public StatusFilterConfiguration()
        {
        }
        #endregion
    }

    /// <summary>
    ///     Custom search filter for the supplied text.
    /// </summary>
    internal class FSA_SearchFilter_Status : SearchFilter
    {
        #region Public Constructors

        /// <summary>
        /// Shares the IVA filter's name. Its text is the notice that only one filter is supported.
        /// </summary>
        public FSA_SearchFilter_Status()
        {
            Name = "Video content description search";
            Description = "Please use only 1 Filter";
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
            return new FilterValue_Status();
        }

        /// <summary>
        ///     Gets the filter configuration.
        /// </summary>
        /// <returns>
        ///     returns new instance of <see cref="StatusFilterConfiguration" />.
        /// </returns>
        public override FilterConfigurationBase GetFilterConfiguration()
        {
            return new StatusFilterConfiguration();
        }

        /// <summary>
        ///     Resets the value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <exception cref="System.ArgumentException"></exception>
        public override void ResetValue(FilterValueBase value)
        {

            var filter = value as FilterValue_Status;

            // The type is checked after the cast, so a wrong type throws ArgumentException instead
            // of failing on a null filter.
            if (!(value is FilterValue_Status))
            {
                throw new ArgumentException("Does not match expected type: " + typeof(FilterValue_Status).Name, "value");
            }

            // After a reset, the value shows the one-filter notice as its text.
            filter.Value = "Please use only 1 Filter.";
            return;
        }

        #endregion
    }
}
