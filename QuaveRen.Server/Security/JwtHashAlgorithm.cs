/*
 * Names the HMAC-SHA signing algorithms that JWT headers label HS256, HS384 and HS512.
 */
namespace QuaveRen.Server.Security
{
    internal enum JwtHashAlgorithm
    {
        HS256,
        HS384,
        HS512
    }
}
