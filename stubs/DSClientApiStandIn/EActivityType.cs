// Stand-in for the DS-Client backup API: kinds of activity a backup set has run.
namespace AsigraDSClientApi
{
    public enum EActivityType
    {
        EActivityType__Backup,
        EActivityType__Restore
    }
}
