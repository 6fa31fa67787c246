/*
 * Exposes one WCF service contract whose Echo operation returns its input text unchanged.
 */
using System.ServiceModel;

namespace WtfService
{
    [ServiceContract]
    public interface IWtfSvc
    {
        [OperationContract]
        string Echo(string text);
    }

    public class WtfSvc : IWtfSvc
    {
        public string Echo(string text)
        {
            return text;
        }
    }
}
