using UnityEngine.Networking;

/// <summary>
/// サーバー証明書を検証せずに受け入れる(開発用の自己署名証明書向け)
/// </summary>
public class AcceptAllCertificates : CertificateHandler
{
    protected override bool ValidateCertificate(byte[] certificateData)
    {
        return true;
    }
}
