/*
 * Resolves which file-server address a company or server id should use. A static list of server
 * records is loaded from the core server on first need and shared by GetFileStorage and
 * GetCompanySvrId. A lookup miss drops the list, reloads it and retries once before failing.
 * Addresses are comma-separated lists: IsTest swaps in the test list, and IsIntranet or a single
 * entry picks the first address, otherwise the second. The overload taking an ApiCall does the
 * same lookup without the cache, using its own arguments.
 */
using AlbeDor.WebCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;

namespace AlbeDor.WebCore
{
    public class SvrInfo
    {
        public string Id { get; set; }
        public string SvrAddress { get; set; }
        public string TestAddress { get; set; }
        public string CompanyId { get; set; }
    }

    public class SvrInfoHander
    {

        /// <summary>
        /// Null means not loaded; both lookups reload the list when it is null, and a miss sets it
        /// back to null.
        /// </summary>
        private static List<SvrInfo> svrInfos;
        /// <summary>
        /// Process-wide flags read by GetFileStorage(svrId), and in the case of IsTest by
        /// GetSvrAddress as well; the overload with explicit arguments ignores them.
        /// </summary>
        public static bool IsIntranet = false;
        public static bool IsTest = false;
        /// <summary>
        /// Set while a miss reloads the list and retries once; cleared when that retry ends.
        /// </summary>
        private static bool IsRepeatRequest = false;
        
        /// <summary>
        /// 获取公司的文件服务器地址
        /// </summary>
        /// <param name="svrId"></param>
        /// <returns></returns>
        /// <exception cref="AlbeDorException"></exception>
        public static string GetFileStorage(string svrId)
        {
            try
            {
                //文件服务器信息初始化
                if (svrInfos == null)
                {
                    // Leaves svrInfos null when not connected, so the access below fails and is
                    // wrapped as an AlbeDorException.
                    InitFileSvrInfo();

                    //从协同平台加载文件服务器信息
                    if (Acs.Connected)
                    {
                        // Adds entries of svrType "5" from a second query, skipping ids the
                        // file-server list already holds, so the file-server entry wins for a
                        // shared id.
                        var res = Acs.CoreApiCall.Get("api/syssvrinfo/GetAccountSvrInfos", new { accountId = Acs.Account.Id });
                        if (!res.IsSucc)
                        {
                            ApiUtil.ThrowException(res.Error);
                        }
                        foreach (var item in res.Data["value"])
                        {
                            var jItem = item as Newtonsoft.Json.Linq.JObject;
                            if (jItem.String("svrType") == "5")
                            {
                                string svrid = jItem.String("id");
                                if (!svrInfos.Any(e => e.Id == svrid))
                                {
                                    svrInfos.Add(new SvrInfo()
                                    {
                                        Id = svrid,
                                        SvrAddress = jItem.String("svrAddress"),
                                        TestAddress = jItem.String("testAddress")
                                    });
                                }
                            }
                        }
                    }
                    else
                    {
                        //不能获取文件服务器信息
                    }
                }

                var svrInfo = svrInfos.FirstOrDefault(e => e.Id == svrId);
                if (svrInfo == null)
                {
                    // A miss on the retry throws instead of recursing again, so at most one reload
                    // happens per call.
                    if (IsRepeatRequest) 
                    {
                        throw new AlbeDorFailException("未找到该文件服务器信息，请检查文件服务器配置");
                    }
                    else{
                        IsRepeatRequest = true;
                        svrInfos = null;
                        try
                        {
                            // The finally clears the flag whether the retry returns or throws, so
                            // the next call can retry again.
                            return GetFileStorage(svrId);
                        }
                        finally
                        {
                            IsRepeatRequest = false;
                        }
                    }
                    
                }
                else
                {
                    // SvrAddress "A,B" gives "B" normally and "A" when IsIntranet is true, and "A"
                    // alone always gives "A"; entries after the second are never returned. With
                    // IsTest, TestAddress is split the same way instead and must be set.
                    var svrAddress = svrInfo.SvrAddress.Split(',');
                    if (IsTest)
                    {
                        svrAddress = svrInfo.TestAddress.Split(',');
                    }
                    if (svrAddress.Count() == 1 || IsIntranet)
                    {
                        return svrAddress[0];
                    }
                    else
                    {
                        return svrAddress[1];
                    }
                }
            }
            catch(AlbeDorException)
            {
                // AlbeDorException passes through unchanged; any other exception is wrapped as an
                // AlbeDorException with the original kept as the inner exception.
                throw;
            }
            catch(Exception ex)
            {
                throw new AlbeDorException("获取文件服务器信息异常", ex);
            }

        }

        public static string GetFileStorage(ApiCall coreApi, string accountId, string companyId, bool isTest, bool isIntranet = false)
        {
            try
            {
                // Stateless variant that queries the server on every call and keeps nothing in
                // svrInfos.
                var res = coreApi.Get("api/syssvrinfo/GetAccountFileSvrs", new { accountId = accountId });
                if (!res.IsSucc)
                {
                    ApiUtil.ThrowException(res.Error); 
                }

                // Matches on CompanyId here, not on server id.
                var svrInfo = res.Data.Get<List<SvrInfo>>("value").FirstOrDefault(e=>e.CompanyId == companyId);
                if (svrInfo == null)
                {
                    // Falls back to the general server list only when no file-server entry has
                    // this company.
                    res = coreApi.Get("api/syssvrinfo/GetAccountSvrInfos", new { accountId = accountId });
                    if (!res.IsSucc)
                    {
                        ApiUtil.ThrowException(res.Error); 
                    }
                    foreach (var item in res.Data["value"])
                    {
                        var jItem = item as Newtonsoft.Json.Linq.JObject;
                        // With no company match, the last entry of type "5" wins; if there is
                        // none, svrInfo stays null and the split below ends as an AlbeDorException.
                        if (jItem.String("svrType") == "5")
                        {
                            svrInfo = new SvrInfo()
                            {
                                Id = jItem.String("id"),
                                SvrAddress = jItem.String("svrAddress"),
                                TestAddress = jItem.String("testAddress")
                            };
     
                        }
                    }
                }

                
                var svrAddress = svrInfo.SvrAddress.Split(',');
                // Uses the isTest and isIntranet arguments, so the static IsTest and IsIntranet
                // flags have no effect here.
                if (isTest)
                {
                    svrAddress = svrInfo.TestAddress.Split(',');
                }
                if (svrAddress.Count() == 1 || isIntranet)
                {
                    return svrAddress[0];
                }
                else
                {
                    return svrAddress[1];
                }
                
            }
            catch (AlbeDorException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new AlbeDorException("获取文件服务器信息异常", ex);
            }

        }

        /// <summary>
        /// 获取公司的文件服务器Id
        /// </summary>
        /// <param name="companyId"></param>
        /// <returns></returns>
        /// <exception cref="AlbeDorException"></exception>
        public static string GetCompanySvrId(string companyId)
        {
            try
            {
                if (svrInfos == null)
                {
                    //文件服务器信息初始化
                    InitFileSvrInfo();
                }

                // Entries that GetFileStorage(svrId) adds from the general list have no CompanyId
                // set, so they never match here.
                var svrInfo = svrInfos.FirstOrDefault(e => e.CompanyId == companyId);
                if (svrInfo == null)
                {
                    // Same single retry as in GetFileStorage: one reload, then a fail exception on
                    // a second miss.
                    if (IsRepeatRequest)
                    {
                        throw new AlbeDorFailException("未找到该文件服务器信息，请检查文件服务器配置");
                    }
                    else
                    {
                        IsRepeatRequest = true;
                        svrInfos = null;
                        try
                        {
                            return GetCompanySvrId(companyId);
                        }
                        finally
                        {
                            IsRepeatRequest = false;
                        }
                    }
                }
                else 
                {
                    return svrInfo.Id;
                }
            }
            catch (AlbeDorException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new AlbeDorException("获取文件服务器信息异常", ex);
            }
        }

        private static void InitFileSvrInfo()
        {
            try
            {
                // Nothing is loaded while Acs is not connected, and svrInfos then keeps whatever
                // value it had.
                if (Acs.Connected)
                {
                    var res = Acs.CoreApiCall.Get("api/syssvrinfo/GetAccountFileSvrs", new { accountId = Acs.Account.Id });
                    if (!res.IsSucc)
                    {
                        ApiUtil.ThrowException(res.Error);
                    }
                    // Replaces the whole list, so previously cached entries, including those added
                    // in GetFileStorage, are gone.
                    svrInfos = res.Data.Get<List<SvrInfo>>("value");
                }
                else
                {
                    //不能获取文件服务器信息
                }
            }
            catch (AlbeDorException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new AlbeDorException("获取文件服务器信息异常", ex);
            }
        }


        /// <summary>
        /// 获取文件服务器地址
        /// </summary>
        /// <param name="svrInfo"></param>
        /// <returns></returns>
        public static String GetSvrAddress(SvrInfo svrInfo)
        {
            // Returns the whole stored text, comma-separated entries included, without picking one
            // entry as GetFileStorage does.
            String aAddr = svrInfo.SvrAddress;
            if (IsTest) {
                aAddr = svrInfo.TestAddress;
            }
            
            return aAddr;
        }


    }


}
