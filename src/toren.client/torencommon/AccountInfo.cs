/*
 * An account's numeric Id and Name, as the JSON answers carry it.
 */
namespace torencommon
{
    public class AccountInfo
    {
        public int Id;
        public string Name;
    }
}
