namespace Configuration
{
    public enum Resolution
    {
        None,
        Low,
        Medium,
        High
    }
}
