/*
 * Contract for a comment list: set up, read at once, add and delete awaitably.
 */
using System.Threading.Tasks;

namespace Melderio
{
    public interface IComments
    {
        void InitComments();
        MelderioComment[] GetComments();
        Task<MelderioComment> AddComment(string comment);
        Task DeleteComment(string cid);
    }
}
