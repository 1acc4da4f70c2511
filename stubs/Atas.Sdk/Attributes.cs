// Stand-in for the trading platform's SDK: the settings-grid attributes and editor owner, written
// from the plug-in's calls only.

namespace OFT.Attributes
{
    public interface IPropertiesEditorOwner
    {
        object? PropertiesEditor { get; }
    }
}

namespace OFT.Attributes.Editors
{
    /// <summary>
    /// Shows a property as a drop-down whose items come from ItemsSourceType, built with the
    /// indicator instance as its one constructor argument.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ComboBoxEditorAttribute : Attribute
    {
        public ComboBoxEditorAttribute(Type itemsSourceType)
        {
            ItemsSourceType = itemsSourceType;
        }

        public Type ItemsSourceType { get; }

        public string? DisplayMember { get; set; }

        public string? ValueMember { get; set; }

        public bool IsTextEditable { get; set; }

        /// <summary>
        /// Host side: what the settings grid does when it opens the drop-down.
        /// </summary>
        public object? CreateItemsSource(object instance) => Activator.CreateInstance(ItemsSourceType, instance);
    }
}

namespace OFT.Localization
{
    // The plug-in imports this namespace but uses nothing from it; a namespace exists only
    // through a type.
    internal static class NamespaceAnchor
    {
    }
}
