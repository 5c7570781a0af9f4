namespace AlbeDor.WebCore
{
	/// <summary>
	///	项目系列各种接口 
	/// </summary>
	public interface IPrjManageApi
	{
		#region 项目域接口

		/// <summary>
		///	获取项目信息 
		/// </summary>
		public CallResult ReadProject(string id);

        //读取子项
        public CallResult ReadPhase(string id);

        #endregion

        /// <summary>
        ///	获取公司下的所有子项信息 
        /// </summary>
        public CallResult GetPrjPhaseByCompanyId(string companyId);

        /// <summary>
        /// extJsonText is raw JSON text; this interface neither parses nor validates it.
        /// </summary>
        public CallResult UpdatePhaseExtText(string phaseId, string extJsonText);
    }

}
