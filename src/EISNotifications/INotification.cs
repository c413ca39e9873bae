/*
 * One-way contract taking the raw change message, so the sender waits for no reply.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace MinoTia.EIS
{
    [ServiceContract]
    public interface INotification
    {
        [OperationContract(IsOneWay = true, Action = "http://entity.notify.changes")]
        void Notification(Message message);
    }
}
