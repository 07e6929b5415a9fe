/*
 * Hashes passwords and checks a provided password against a stored hash.
 */
namespace Lornelor.Application.Common.Interfaces;

public interface IPasswordHasher
{
    string HashPassword(string password);
    bool VerifyPassword(string hashedPassword, string providedPassword);
}
