using System;

namespace Tools.ComponentModel.Design
{
    /// <summary>
    /// Order of a property in the settings grid.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class OrderPropertyAttribute : Attribute
    {
        public OrderPropertyAttribute(int order)
        {
            Order = order;
        }

        public int Order { get; }
    }

    public delegate void AfterRefreshHandler(object sender, EventArgs e);

    /// <summary>
    /// Changes of a settings object's attributes while it is edited.
    /// </summary>
    public class DynamicAttributeManager
    {
    }

    /// <summary>
    /// A settings object whose attributes change while it is edited; Refresh raises AfterRefresh.
    /// </summary>
    public interface IDynamicAttributeManager
    {
        DynamicAttributeManager DynamicAttributeManager { get; set; }
        event AfterRefreshHandler AfterRefresh;
        void Refresh();
    }
}
