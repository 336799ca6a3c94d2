/*
 * Declares no members, so any class can implement it without adding code.
 */
namespace GALLANIX.WebServer.Services
{
    public interface ICVAuthDbContext
    {
    }
}
