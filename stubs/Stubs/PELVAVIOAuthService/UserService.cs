// Stand-in for the maker's PELVAVIOAuthService user service (not served): the calls that
// SubstitutionsService and DocumentReportProviderAsync make, answered from the auth database's
// Users set.
using Microsoft.EntityFrameworkCore;
using PELVAVIOAuthenticatorDB.Models;
using PELVAVIOAuthenticatorDB.Models.User;

namespace PELVAVIOAuthService.Interfaces.User
{
    public interface IUserService
    {
        /// <summary>The user with that id, or null when there is none.</summary>
        Task<PELVAVIOAuthenticatorDB.Models.User.User?> GetUserById(int id, UserDTO currentUser);

        /// <summary>The user's language id; 0 when there is no such user.</summary>
        Task<int> GetUserLanguageIdAsync(int userId);
    }
}

namespace PELVAVIOAuthService.Services
{
    public class UserService : PELVAVIOAuthService.Interfaces.User.IUserService
    {
        private readonly IAuthApplicationDbContext _authDbContext;

        public UserService(IAuthApplicationDbContext authDbContext)
        {
            _authDbContext = authDbContext;
        }

        // currentUser is the caller's own user; the stand-in does not restrict the lookup by it.
        public async Task<PELVAVIOAuthenticatorDB.Models.User.User?> GetUserById(int id, UserDTO currentUser)
        {
            return await _authDbContext.Users.FirstOrDefaultAsync(x => x.Id == id);
        }

        public async Task<int> GetUserLanguageIdAsync(int userId)
        {
            return await _authDbContext.Users.Where(x => x.Id == userId).Select(x => x.LanguageId).FirstOrDefaultAsync();
        }
    }
}
