/*
 * Sends login, token, SMS verification, registration and logout requests through the shared
 * ApiCall clients and returns each server's CallResult unchanged. One shared instance is created
 * in the static constructor and exposed as Current. Core requests go through a client captured
 * when that instance is built, while app requests read Acs.AppApiCall on every call.
 */
using System;
using Newtonsoft.Json.Linq;

namespace AlbeDor.WebCore
{
    public class LoginApi
    {
        public static LoginApi Current;
        static LoginApi() 
        {
            Current = new LoginApi();
        }

        public LoginApi() { }

        /// <summary>
        /// Read from Acs.CoreApiCall once, when the instance is constructed, so a client that Acs
        /// provides later is not picked up by this instance.
        /// </summary>
        private ApiCall coreCall = Acs.CoreApiCall;

        /// 测试链接
        public CallResult ConnectTest()
        {
            return coreCall.Get<CallResult>("/api/login/ConnectTest", null);
        }
        /// <summary>
        /// 用户登录，用于核心登录
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public CallResult LoginUser(JObject obj)
        {
           // The client's MAC address, or the helper's fixed default when none is found, is
           // written into the request body under "mac", overwriting any value the caller put
           // there.
           String mac = MacAddressHelper.GetMacAddress();
            //将 MAC 地址添加到 JObject 中
           obj["mac"] = mac;
            return coreCall.Post<CallResult>("/api/login/LoginUser", null, obj);
        }

        /// <summary>
        /// 用于登录核心子系统
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public CallResult LoginAccount(JObject obj)
        {
            return coreCall.Post<CallResult>("/api/login/LoginAccount", null, obj);
        }

        /// <summary>
        /// 登录项目管理相关系统
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public CallResult LoginApp(JObject obj)
        {
            return Acs.AppApiCall.Post<CallResult>("/api/login/LoginApp", null, obj);
        }
        /// <summary>
        /// 基于token登录到核心平台
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public CallResult LoginCoreSvrByToken(JObject obj)
        {
            return coreCall.Post<CallResult>("/api/login/LoginByToken", null, obj);
        }
        
        /// <summary>
        /// 基于token登录到项目管理平台
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public CallResult LoginAppByToken(JObject obj)
        {
            return Acs.AppApiCall.Post<CallResult>("/api/login/LoginByToken", null, obj);
        }

        public CallResult GetVerCode(String mobile, string action)
        {
            // The query text is joined by plain concatenation, so mobile and action are sent
            // exactly as given.
            return coreCall.Get<CallResult>("/api/mobile/getVerCode", "mobile=" + mobile + "&action=" + action);
        }

        public CallResult CheckSmsCode(String mobile, String code)
        {
            return coreCall.Get<CallResult>("/api/mobile/checkCode", "mobile=" + mobile + "&code=" + code);
        }

        public CallResult DoSignin(JObject obj)
        {
            return coreCall.Post<CallResult>("/api/user/registerUser", null, obj);
        }

        public CallResult LogoutApp()
        {
            return Acs.AppApiCall.Post<CallResult>("/api/login/Logout", null, null);
        }
    }
}
