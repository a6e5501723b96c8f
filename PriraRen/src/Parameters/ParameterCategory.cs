/*
 * Builds a tree of parameter groups. Each category holds its own list of parameter descriptors and
 * a list of child categories, both created empty and replaceable only from inside the class. The
 * two-argument constructor also records a parent and a name; the parameterless constructor leaves
 * both null.
 */
#region Using
using System.Collections.Generic;
#endregion

namespace PriraRen.Parameters
{
    public class ParameterCategory
    {
        public ParameterCategory()
        {
            this.Parameters = new List<ControllerParameterDescriptor>();
            this.Categories = new List<ParameterCategory>();
        }

        public ParameterCategory(ParameterCategory parent, string name)
        {
            this.parent = parent;
            this.Name = name;
            this.Parameters = new List<ControllerParameterDescriptor>();
            this.Categories = new List<ParameterCategory>();
        }

        public string Name { get; set; }

        public IList<ControllerParameterDescriptor> Parameters
        {
            get;private set;}

        public IList<ParameterCategory> Categories
        {
            get;private set;
        }

        private ParameterCategory parent;
    }
}
