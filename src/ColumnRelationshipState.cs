/*
 * Lists the states a column relationship can be in.
 */
namespace JustQuery
{
    internal enum ColumnRelationshipState
    {
        Unchanged,
        New,
        Modified,
        Removed
    }
}
