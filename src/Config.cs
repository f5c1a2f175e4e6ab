/*
 * Settings stored as JSON by Common; Init is needed because a new or partly deserialized Config
 * leaves these fields null.
 */
using System.Collections.Generic;
using client_tordenex;

namespace uclbrt
{
    public class Config
    {
        public string LastSerialName;
        public string LastStageId;
        //登录过的账号（区域、用户名、令牌），最近的在前
        public List<UserAccount> Accounts;

        public void Init()
        {
            LastSerialName = "";
            LastStageId = "";
            Accounts = new List<UserAccount>();
        }
    }
}
