/*
 * An immutable key and description pair that AddViolationViewModel lists as one selectable
 * violation reason.
 */
namespace melrilor20xx.Violations
{
    public class ViolationViewModel : Prism.BindableBase
    {
        public ViolationViewModel(string key, string description)
        {
            Key = key;
            Description = description;
        }

        public string Key { get; }
        public string Description { get; }
    }
}
