using System.CodeDom.Compiler;
using System.ServiceModel;
using System.ServiceModel.Channels;





namespace MobileKasseReports.Classes
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class TransactionService : System.ServiceModel.ClientBase<IDataMobile>, IDataMobile
    {

        public TransactionService()
        {
        }

        public TransactionService(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) :
                base(binding, remoteAddress)
        {
        }

        public byte[] GetData(string id, string ws, string text, string text2, string[] list)
        {
            return base.Channel.GetData(id, ws, text, text2, list);
        }
        
        public byte[] GetBytes(string id)
        {
            return base.Channel.GetBytes(id);
        }

        

        public byte[] GetBytesFromUpdate(string id)
        {
            return base.Channel.GetBytesFromUpdate(id);
        }

       

        public byte[] GetFileDataStream(string id, string filename)
        {
            return base.Channel.GetFileDataStream(id, filename);
        }

        public byte[] GetFileDataStreamMfserver(string id, string filename)
        {
            return base.Channel.GetFileDataStreamMfserver(id, filename);
        }

        public byte[] GetOnlyFileDataStream(string id, string ws)
        {
            return base.Channel.GetOnlyFileDataStream(id, ws);
        }

        public byte[] CheckCloudServerConnection(string id)
        {
            return base.Channel.CheckCloudServerConnection(id);
        }

        protected override IDataMobile CreateChannel()
        {
            return new TransactionService.ConsumerServiceClientChannel(this);
        }

      

        private class ConsumerServiceClientChannel : ClientBase<IDataMobile>.ChannelBase<IDataMobile>, IDataMobile
        {

            public ConsumerServiceClientChannel(ClientBase<IDataMobile> client) : base(client)
            {
            }

           

            public byte[] GetData(string id, string ws, string text, string text2, string[] list)
            {
                object[] _args = new object[5];
                _args[0] = id;
                _args[1] = ws;
                _args[2] = text;
                _args[3] = text2;
                _args[4] = list;
                return ((byte[])(base.EndInvoke("GetData", _args, base.BeginInvoke("GetData", _args, null, null))));
            }
            
         

            public byte[] GetBytes(string id)
            {
                object[] _args = new object[1];
                _args[0] = id;
                return ((byte[])(base.EndInvoke("GetBytes", _args, base.BeginInvoke("GetBytes", _args, null, null))));
            }

          
            public byte[] GetBytesFromUpdate(string id)
            {
                object[] _args = new object[1];
                _args[0] = id;
                return ((byte[])(base.EndInvoke("GetBytesFromUpdate", _args, base.BeginInvoke("GetBytesFromUpdate", _args, null, null))));
            }

        

            public byte[] GetFileDataStream(string id, string filename)
            {
                object[] _args = new object[2];
                _args[0] = id;
                _args[1] = filename;
                return ((byte[])(base.EndInvoke("GetFileDataStream", _args, base.BeginInvoke("GetFileDataStream", _args, null, null))));
            }

            public byte[] GetFileDataStreamMfserver(string id, string filename)
            {
                object[] _args = new object[2];
                _args[0] = id;
                _args[1] = filename;
                return ((byte[])(base.EndInvoke("GetFileDataStreamMfserver", _args, base.BeginInvoke("GetFileDataStreamMfserver", _args, null, null))));
            }

            public byte[] GetOnlyFileDataStream(string id, string filename)
            {
                object[] _args = new object[2];
                _args[0] = id;
                _args[1] = filename;
                return ((byte[])(base.EndInvoke("GetOnlyFileDataStream", _args, base.BeginInvoke("GetOnlyFileDataStream", _args, null, null))));
            }

            public byte[] CheckCloudServerConnection(string id)
            {
                object[] _args = new object[1];
                _args[0] = id;
                return ((byte[])(base.EndInvoke("CheckCloudServerConnection", _args, base.BeginInvoke("CheckCloudServerConnection", _args, null, null))));
            }
            
        }
    }
}
