/*
 * Wraps the type descriptor of Sytabex so that settings views see a filtered and relabelled
 * property list. The provider hands the default descriptor and the instance to
 * SytabexSettingsTypeDescriptor. When screenshots are unavailable, that descriptor drops every
 * screenshot property. Otherwise it keeps only the visible display slots and gives each its own
 * label, description, group and order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Sytabex.Resources;

namespace Sytabex;

internal sealed class SytabexSettingsTypeDescriptionProvider : TypeDescriptionProvider
{
    /// <summary>
    /// Read once, when the type is first used; this provider supplies the base descriptors that the
    /// wrapper filters.
    /// </summary>
    private static readonly TypeDescriptionProvider BaseProvider = TypeDescriptor.GetProvider(typeof(Sytabex));

    public SytabexSettingsTypeDescriptionProvider()
        : base(BaseProvider)
    {
    }

    public override ICustomTypeDescriptor GetTypeDescriptor(Type objectType, object instance)
        => new SytabexSettingsTypeDescriptor(base.GetTypeDescriptor(objectType, instance), instance as Sytabex);
}

internal sealed class SytabexSettingsTypeDescriptor : CustomTypeDescriptor
{
    /// <summary>
    /// Maps each slot property name to its zero-based slot index, so ScreenshotDisplay1 is slot 0.
    /// </summary>
    private static readonly Dictionary<string, int> ScreenshotDisplayPropertyIndexes = new(StringComparer.Ordinal)
    {
        ["ScreenshotDisplay1"] = 0,
        ["ScreenshotDisplay2"] = 1,
        ["ScreenshotDisplay3"] = 2,
        ["ScreenshotDisplay4"] = 3,
        ["ScreenshotDisplay5"] = 4,
        ["ScreenshotDisplay6"] = 5,
        ["ScreenshotDisplay7"] = 6,
        ["ScreenshotDisplay8"] = 7,
    };

    /// <summary>
    /// The eight slot names plus three general screenshot settings; all of them are hidden
    /// together.
    /// </summary>
    private static readonly HashSet<string> ScreenshotPropertyNames = new(
        ScreenshotDisplayPropertyIndexes.Keys,
        StringComparer.Ordinal)
    {
        nameof(Sytabex.ScreenshotsEnabled),
        nameof(Sytabex.ScreenshotUploadMode),
        nameof(Sytabex.DetectScreenshotDisplays),
    };

    private readonly Sytabex _indicator;

    public SytabexSettingsTypeDescriptor(ICustomTypeDescriptor parent, Sytabex indicator)
        : base(parent)
    {
        _indicator = indicator;
    }

    public override PropertyDescriptorCollection GetProperties()
        => GetProperties([]);

    public override PropertyDescriptorCollection GetProperties(Attribute[] attributes)
    {
        var all = base.GetProperties(attributes);
        // The instance is null when it was not a Sytabex; the properties are then returned
        // unfiltered.
        if (_indicator is null)
            return all;

        // Runs before the loop, which then asks the indicator for slot visibility and labels.
        if (_indicator.ScreenshotsAvailable)
            _indicator.EnsureScreenshotDisplaysDetectedForSettings();

        var filtered = new List<PropertyDescriptor>(all.Count);
        foreach (PropertyDescriptor property in all)
        {
            // The set includes the slot names, so while screenshots are unavailable no slot
            // reaches the index lookup below.
            if (!_indicator.ScreenshotsAvailable && ScreenshotPropertyNames.Contains(property.Name))
                continue;

            // Properties that are not display slots pass through unchanged.
            if (!ScreenshotDisplayPropertyIndexes.TryGetValue(property.Name, out var displayIndex))
            {
                filtered.Add(property);
                continue;
            }

            if (!_indicator.IsScreenshotDisplaySlotVisible(displayIndex))
                continue;

            var slotLabel = _indicator.GetScreenshotDisplaySlotLabelForSettings(displayIndex);
            // Wraps the property with fresh display metadata; ScreenshotDisplay3 has index 2, so
            // its Order is 76 + 2 = 78.
            filtered.Add(TypeDescriptor.CreateProperty(typeof(Sytabex), property,
                new DisplayAttribute
                {
                    Name = slotLabel,
                    Description = SytabexStrings.ScreenshotDisplaysDescription,
                    GroupName = SytabexStrings.GroupScreenshots,
                    Order = 76 + displayIndex,
                },
                new DisplayNameAttribute(slotLabel),
                new DescriptionAttribute(SytabexStrings.ScreenshotDisplaysDescription)));
        }

        // Returned read-only, so callers cannot add or remove entries.
        return new PropertyDescriptorCollection([.. filtered], readOnly: true);
    }
}
