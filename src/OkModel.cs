/*
 * Single-value response body, serialized by the Active handler as {"Value":"OK"}.
 */
namespace DrataNor.Viewer
{
    public class OkModel
    {
         public string Value { get;set;}
    }
}
