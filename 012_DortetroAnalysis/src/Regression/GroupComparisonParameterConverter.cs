using System;
using System.ComponentModel;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Dortetro.Analysis.Logging;

namespace Dortetro.Analysis.Regression
{
    /// <summary>
    /// Type converter for GroupComparisonParameter to support property grid editing.
    /// </summary>
    /// <remarks>
    /// Provides dropdown list of available parameter names.
    /// </remarks>
    public class GroupComparisonParameterConverter : StringConverter
    {
        /// <summary>
        /// Determines if standard values are supported (dropdown list).
        /// </summary>
        public override bool GetStandardValuesSupported(ITypeDescriptorContext? context)
        {
            // Turns the text box in a property grid into a dropdown.
            return true;
        }

        /// <summary>
        /// Determines whether the standard value list is exclusive (only allows listed values).
        /// </summary>
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext? context)
        {
            // Exclusive, so free-typed names not in the list are not offered as choices.
            return true;
        }

        /// <summary>
        /// Gets the list of standard values (parameter names from function family).
        /// </summary>
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext? context)
        {
            // Names come only from a NonlinearRegressionParameter with a function family that
            // lists parameter names; any other context gets the empty list below.
            if (context?.Instance is NonlinearRegressionParameter parameter && parameter.FunctionFamily?.ParameterNames != null)
            {
                return new StandardValuesCollection(parameter.FunctionFamily.ParameterNames);
            }

            // When no function family is selected, return empty list to avoid confusion
            return new StandardValuesCollection(new List<string>());
        }
    }
}
