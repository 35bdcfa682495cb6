/*
 * Class-only attribute naming the members that hold a service's name and id.
 */
using System;

namespace Zalrevel.Ble.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ServiceDefinition : Attribute
    {
        public string NameField { get; set; } = "Name";
        
        public string IdField { get; set; } = "Id";
    }
}
