namespace LantaRel
{
    /// <summary>
    /// An entry of a dialog's list: the text shown and the value the controller takes for it.
    /// </summary>
    internal class ListOption<T>
    {
        public ListOption(string label, T value)
        {
            Label = label;
            Value = value;
        }

        public string Label { get; private set; }
        public T Value { get; private set; }

        public override string ToString()
        {
            return Label;
        }
    }
}
