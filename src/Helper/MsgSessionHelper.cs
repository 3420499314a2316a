/*
 * Looks up a conversation id among the user's locally stored chats, matching either the current or
 * the new id of each chat. It reports the ManagerId of the first match.
 */
using System.Collections.Generic;
using VELLENO.DAL;
using VELLENO.Model;

namespace VELLENO.Helper
{
    /// <summary>
    /// 本地会话查询
    /// </summary>
    public static class MsgSessionHelper
    {
        /// <summary>
        /// 会话是否已存在于 user 的本地会话表；存在时 currentId 为会话管理员 id，否则为 0
        /// </summary>
        public static bool IsExistConversation(string conversationId, out long currentId, string[] members, Contract user)
        {
            currentId = 0;
            // An empty id or a null user returns false before the database is read. A null chat
            // list or no match also returns false and leaves currentId at 0.
            if (string.IsNullOrEmpty(conversationId) || user == null)
            {
                return false;
            }
            List<MsgChat> chats = MsgChatDAL.GetConMsg(user.ContactId);
            if (chats == null)
            {
                return false;
            }
            foreach (MsgChat chat in chats)
            {
                if (chat.ConversationId == conversationId || chat.ConversationIdNew == conversationId)
                {
                    currentId = chat.ManagerId;
                    return true;
                }
            }
            return false;
        }
    }
}
