namespace ZalraRia.Keel.Localization
{
    // A text key and the number of arguments ({0}..{n-1}) its text takes.
    public readonly struct TextKey
    {
        public TextKey(string key, int arguments)
        {
            Key = key;
            Arguments = arguments;
        }

        public string Key { get; }
        public int Arguments { get; }
    }
}
