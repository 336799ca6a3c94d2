/*
 * Exposes one POST endpoint that forwards a folder message to AppManageFolder and returns its XML
 * reply.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using GALLANIX.WebServer.Services;

namespace GALLANIX.WebServer.Controllers
{
    public class AppFolderConfig : CVControllerBase
    {
        private int LoggedInUserId;
        private String LoggedInUsername;
        private int CurrentLocaleId;
        protected ICVAuthDbContext Authorisation { get; }
        protected IAppFolderConfigDbContext AppFolderContext { get; }
        /// <summary>
        /// The session's user and locale are read once, at construction, and are used to guard the
        /// route's user id.
        /// </summary>
        public AppFolderConfig(IServiceProvider provider) : base(provider)
        {
            Authorisation = provider.GetService<ICVAuthDbContext>();
            AppFolderContext = provider.GetService<IAppFolderConfigDbContext>();
            int _userID = 0;
            string _username = null;
            Guid idSession = new Guid();
            WebSessionInfo.GetLoggedInUserInfo(ref idSession, ref _userID, ref _username);
            LoggedInUserId = _userID;
            LoggedInUsername = _username;
            CurrentLocaleId = WebSessionInfo.LocaleId;
        }

        [HttpPost("SmarFolder/{messageType}/UserId/{userId}/LocaleId/{localeId}")]
        public IActionResult PerformFolderOperations(int messageType, int userId, int localeId, [FromBody] string inXml)
        {
            // A request for another user's id is refused with 403; when the session reports user
            // 0, the comparison is skipped.
            if (LoggedInUserId != 0 && userId != LoggedInUserId)
            {
                return StatusCode(403);
            }
            AppFolderConfigN.AppManageFolder folder = new AppFolderConfigN.AppManageFolder(AppFolderContext);
            folder.handleFolderOperations(messageType, userId, localeId, inXml);
            // OutputXml is returned even for unhandled message types, where it is null.
            return Ok(folder.OutputXml);
        }
    }
}
