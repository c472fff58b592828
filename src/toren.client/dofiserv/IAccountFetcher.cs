/*
 * Implementations receive a user and a dofiaccount, and dofiaccount.Fetch afterwards checks which
 * tables are set.
 */
namespace dofiserv
{
    public interface IAccountFetcher
    {
        void Fetch(string userId, dofiaccount acc);
    }
}
