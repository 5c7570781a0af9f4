using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using System.Text;

namespace Alrato.Core.StdDot.GM;

/// <summary>
/// 国密算法工具
/// </summary>
public static class GMUtil
{
    /// <summary>
    /// SM2 公钥加密（曲线 sm2p256v1，密文顺序 C1C3C2）
    /// </summary>
    /// <param name="publicKeyHex">十六进制公钥（未压缩点 04||X||Y）</param>
    /// <param name="plainText">明文，按 UTF-8 编码</param>
    /// <returns>十六进制小写密文</returns>
    public static string SM2Encrypt(string publicKeyHex, string plainText)
    {
        var curve = GMNamedCurves.GetByName("sm2p256v1");
        var domain = new ECDomainParameters(curve.Curve, curve.G, curve.N, curve.H);
        var publicKey = new ECPublicKeyParameters(curve.Curve.DecodePoint(Hex.Decode(publicKeyHex)), domain);

        var engine = new SM2Engine(SM2Engine.Mode.C1C3C2);
        engine.Init(true, new ParametersWithRandom(publicKey, new SecureRandom()));
        var data = Encoding.UTF8.GetBytes(plainText ?? string.Empty);
        return Hex.ToHexString(engine.ProcessBlock(data, 0, data.Length));
    }
}
