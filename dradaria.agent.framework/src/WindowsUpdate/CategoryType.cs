namespace dradaria.agent.framework.WindowsUpdate
{
    /// <summary>
    /// The Type text of an update category.
    /// </summary>
    public enum CategoryType
    {
        Company,
        Product,
        ProductFamily,
        UpdateClassification
    }
}
