/*
 * Picks one active network adapter and returns its physical address as colon-separated hex pairs
 * for the login request. Adapters that are down or loopback are ignored, and Ethernet and Wi-Fi
 * are preferred over other types. Any failure yields a fixed default string instead of an
 * exception.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace AlbeDor.WebCore
{
    internal class MacAddressHelper
    {

        public static String GetMacAddress()
        {
            try
            {
                // 获取所有网络接口（排除环回接口和非物理接口）
                var adapters = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(nic =>
                        nic.OperationalStatus == OperationalStatus.Up &&
                        nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .ToList();

                // 优先返回以太网或 Wi-Fi 的 MAC 地址
                var mainAdapter = adapters.FirstOrDefault(nic =>
                    nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211);

                // When several adapters match, the first in the order the system reports them is
                // taken.
                if (mainAdapter != null)
                {
                    return FormatMacAddress(mainAdapter.GetPhysicalAddress().ToString());
                }

                // 如果没有找到上述接口，返回第一个可用接口
                var firstAdapter = adapters.FirstOrDefault();
                if (firstAdapter != null)
                {
                    return FormatMacAddress(firstAdapter.GetPhysicalAddress().ToString());
                }

                // 无可用网络接口时返回默认值
                return "00:00:00:00:00:00";
            }
            catch (Exception)
            {
                return "00:00:00:00:00:00";
            }
        }

        /// <summary>
        /// 格式化 MAC 地址（添加冒号分隔符）
        /// </summary>
        /// <param name="rawMac">原始 MAC（如 001122334455）</param>
        /// <returns>格式化后的 MAC（如 00:11:22:33:44:55）</returns>
        private static String FormatMacAddress(String rawMac)
        {
            // Only a 12-character raw value is split; anything else, including an empty string,
            // passes through unchanged. For "A1B2C3D4E5F6" the pairs give "A1:B2:C3:D4:E5:F6".
            if (String.IsNullOrWhiteSpace(rawMac) || rawMac.Length != 12)
            {
                return rawMac; // 返回原始值或空
            }
            return String.Join(":", Enumerable.Range(0, 6)
                .Select(i => rawMac.Substring(i * 2, 2)));
        }



    }

}
