/*
 * Numeric codes for custom field kinds: string 1, image 2, list 3, bool 4.
 */
namespace TELLERA.DataAccess.Enum
{
    public enum CustomFieldTypeEnum
    {
        String = 1,
        Image = 2,
        List = 3,
        Bool = 4
    }
}
