/*
 * Supplies a fixed drop-down list for a string property in a property editor. The choices come
 * from a "PossibleNames" property on the object being edited, and values outside that list are
 * rejected.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;

namespace Dortetro.Analysis.Regression;

public class PossibleNamesConverter : StringConverter
{
    public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
    {
        return true;
    }

    public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
    {
        // Returning true means only the listed values are allowed; free text is not accepted.
        return true;
    }

    public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
    {
        // Return the list of possible names stored in the model.
        var instance = context?.Instance;
        if (instance != null)
        {
            // The lookup is by property name through reflection, so it works for any edited object
            // that exposes "PossibleNames" and ignores the property's declared element type.
            var propInfo = instance.GetType().GetProperty("PossibleNames");
            var list = propInfo?.GetValue(instance) as System.Collections.IEnumerable;
            if (list != null)
            {
                return new StandardValuesCollection(list.Cast<object>().ToList());
            }
        }
        // With no instance, no such property or a null value, the editor gets an empty list.
        return new StandardValuesCollection(Array.Empty<string>());
    }
}
