/*
 * Holds one editable setting for a settings screen. It keeps a string Value plus flags that tell
 * the view which editor to show. The picker, yes/no and switch setters all write or report through
 * Value, and they notify the ValueChanged callback with a string. The selection getters lazily
 * find the entry whose value matches the current Value. PickerItems builds the options either as a
 * Yes/No pair or from an enum's members.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Tools;
using Wrap.Properties;

namespace Wrap;

public partial class PropSetup : ObservableObject
{
    public enum OrientationType
    {
        Horizontal,
        Vertical,
    }
    public PropSetup()
    {
    }

    public PickerItems ListItems
    {
        get
        {
            // Created on first read, so an unset list defaults to the Yes/No items holding "True"
            // and "False".
            _listItems ??= [];
            return _listItems;
        }
        set
        {
            _ = SetProperty(ref _listItems, value);
        }
    }

    public PickerItem ListItemsSelected
    {
        get
        {
            // Matches on the exact ordinal text, so "true" does not match "True". It reads the
            // field directly, so it finds nothing until ListItems has been read or set. A failed
            // match stays null and is retried on the next read, and SingleOrDefault throws if two
            // items share a value.
            _listItemSelected ??= _listItems?.SingleOrDefault(x => string.Equals(Value, x.Value, StringComparison.Ordinal));
            return _listItemSelected;

        }
        set
        {
            _ = SetProperty(ref _listItemSelected, value);
            if (_listItemSelected != null)
            {
                // Copies the chosen item's value into Value, so that the stored setting follows
                // the picker.
                Value = _listItemSelected.Value;
                ValueChanged?.Invoke(Value);
            }

        }
    }
    public List<YesNo> ListYesNo
    {
        get => _listYesNo;
        set => _ = SetProperty(ref _listYesNo, value);
    }
    public YesNo ListYesNoSelected
    {
        get
        {
            if (IsBool && _listYesNoSelected == null)
            {
                // Looked up only when IsBool is set and nothing has been chosen yet; the string
                // Value is converted with ToBool, passing false.
                _listYesNoSelected = _listYesNo.SingleOrDefault(x => x.Value == Value.ToBool(false));
            }
            return _listYesNoSelected;
        }
        set
        {
            _ = SetProperty(ref _listYesNoSelected, value);
            if (IsBool && _listYesNoSelected != null)
            {
                // Stored as bool.ToString(), that is "True" or "False", the same strings the
                // default PickerItems use.
                Value = _listYesNoSelected.Value.ToString();
                ValueChanged?.Invoke(Value);
            }

        }
    }
    #region property

    private string? _name;
    public string? Name
    {
        get => _name;
        set => _ = SetProperty(ref _name, value);
    }
    public int SectionIndex { get; set; }

    private string? _value;
    public string? Value
    {
        get => _value;
        set
        {
            _ = SetProperty(ref _value, value);
            ValueChanged?.Invoke(value);
        }
    }
    /// <summary>
    /// Public callback field that receives every change as a string, including switch changes as
    /// "True" or "False".
    /// </summary>
    public Action<string?>? ValueChanged;

    private bool _valueSwitch;
    public bool ValueSwitch
    {
        get => _valueSwitch;
        set
        {
            _ = SetProperty(ref _valueSwitch, value);
            // The switch reports its state through the callback but does not write Value.
            ValueChanged?.Invoke(value.ToString());
        }
    }
    public string? Description { get; set; }
    public OrientationType? Orientation { get; set; } = null;

    private bool _isString;
    public bool IsString
    {
        get => _isString;
        set => _ = SetProperty(ref _isString, value);
    }
    private bool _isNumeric;
    public bool IsNumeric
    {
        get => _isNumeric;
        set => _ = SetProperty(ref _isNumeric, value);
    }
    private bool _isBool;
    public bool IsBool
    {
        get => _isBool;
        set
        {
            _ = SetProperty(ref _isBool, value);
            // A bool setting is shown as a list picker, so IsList follows IsBool both ways;
            // clearing IsBool also clears IsList.
            IsList = value;
        }
    }
    private bool _isText;
    public bool IsText
    {
        get => _isText;
        set => _ = SetProperty(ref _isText, value);
    }
    private bool _isList;
    public bool IsList
    {
        get => _isList;
        set => _ = SetProperty(ref _isList, value);
    }
    private bool _isSwitch;
    public bool IsSwitch
    {
        get => _isSwitch;
        set => _ = SetProperty(ref _isSwitch, value);
    } 
    private bool _isEnabled  = true;
    public bool IsEnabled
    {
        get => _isEnabled;
        set => _ = SetProperty(ref _isEnabled, value);
    }

    ~PropSetup()
    {
        // Drops the callback reference when the object is finalized.
        ValueChanged = null;
    }
    #endregion
    #region list
    private PickerItems? _listItems;
    private PickerItem? _listItemSelected;

    /// <summary>
    /// Always two entries, Yes first and then No.
    /// </summary>
    private List<YesNo> _listYesNo = [new YesNo(true), new YesNo(false)];
    private YesNo? _listYesNoSelected;
    public  class YesNo
    {
        public YesNo() : this(false) { }
        public YesNo(bool val)
        {
            Value = val;
        }
        private bool _value;
        public bool Value
        {
            get => _value;
            set
            {
                // The display name is refreshed on every assignment, so the default constructor's
                // false gives the localized No.
                Name = value ? AppResources.Yes : AppResources.No;
                _value = value;
            }
        }
        public override string ToString() => this.Name;
        public string Name { get; set; }

    }

    public class PickerItem(string name, string value)
    {

        public string Value { get; set; } = value;
        public override string ToString() => this.Name;
        public string Name { get; set; } = name;
    }
    public class PickerItems : List<PickerItem>
    {
        public PickerItems()
        {
            // Values are the strings bool.ToString() produces, so they match what the yes/no
            // setter stores.
            Add(new PickerItem(AppResources.Yes, true.ToString()));
            Add(new PickerItem(AppResources.No, false.ToString()));
        }

        public PickerItems(Type e)
        {
            // Each enum member becomes one item: the member name is the Value, and the Name is the
            // Description text obtained through GetAttribute, given an empty DescriptionAttribute.
            AddRange(Enum.GetValues(e).Cast<Enum>()
                .Select((v) => new PickerItem(v.GetAttribute(new DescriptionAttribute(string.Empty)).Description, v.ToString())));
        }
        public PickerItems(Type e, Enum[] noIncludeValues)
        {
            // Same as above, except that members listed in noIncludeValues are left out.
            AddRange(Enum.GetValues(e).Cast<Enum>()
                .Where((w) => !noIncludeValues.Contains(w))
                .Select((v) => new PickerItem(v.GetAttribute(new DescriptionAttribute(string.Empty)).Description, v.ToString())));
        }
    }
    #endregion

}
