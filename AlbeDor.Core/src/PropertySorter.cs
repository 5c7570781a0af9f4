/*
 * Type converter that returns an object's properties in display order. It reads each descriptor's
 * PropertyOrderAttribute and sorts name and order pairs by order, then by name. It then reorders
 * the descriptor collection to match that sorted name list.
 */
using System;
using System.Reflection;
using System.Collections;
using System.ComponentModel;

namespace AlbeDor.Core
{
    public class PropertySorter : ExpandableObjectConverter
    {
        public override bool GetPropertiesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        public override PropertyDescriptorCollection GetProperties(ITypeDescriptorContext context,
                                                                  object value,
                                                                  Attribute[] attributes)
        {
            PropertyDescriptorCollection pdc = TypeDescriptor.GetProperties(value, attributes);
            ArrayList orderedProperties = new ArrayList();
            foreach (PropertyDescriptor pd in pdc)
            {
                Attribute attribute = pd.Attributes[typeof(PropertyOrderAttribute)];
                if (attribute != null)
                {
                    PropertyOrderAttribute poAttribute = (PropertyOrderAttribute)attribute;
                    orderedProperties.Add(new PropertyOrderPair(pd.Name, poAttribute.Order));
                }
                else
                {
                    // Properties without the attribute get order 0, so they are sorted by name
                    // among the explicit order-0 properties.
                    orderedProperties.Add(new PropertyOrderPair(pd.Name, 0));
                }
            }
            orderedProperties.Sort();
            ArrayList propertyNames = new ArrayList();
            foreach (PropertyOrderPair pop in orderedProperties)
            {
                propertyNames.Add(pop.Name);
            }
            // Sort with a name array places the named descriptors in exactly that order.
            return pdc.Sort((string[])propertyNames.ToArray(typeof(string)));
        }  
    }
}
