// Stand-in for the Xero.NetStandard.OAuth2 package (Xero's OAuth2 client library), which the
// package registry does not serve. MainWindow only declares a field of this type.
namespace Xero.NetStandard.OAuth2.Token
{
    /// <summary>
    /// A Xero OAuth2 token.
    /// </summary>
    public interface IXeroToken
    {
    }
}
