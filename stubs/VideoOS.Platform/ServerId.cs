// Stand-in for the host SDK (VideoOS.Platform): the id of a server of the site.
using System;

namespace VideoOS.Platform
{
    /// <summary>
    /// Names one server of the site; two ids are equal when their Id is.
    /// </summary>
    public partial class ServerId
    {
        public ServerId()
        {
        }

        public ServerId(string serverType, string serverHostname, int serverport, Guid id)
        {
            ServerType = serverType;
            ServerHostname = serverHostname;
            Serverport = serverport;
            Id = id;
        }

        public Guid Id { get; set; }

        public string ServerType { get; set; }

        public string ServerHostname { get; set; }

        public int Serverport { get; set; }

        public override bool Equals(object obj)
        {
            return obj is ServerId other && other.Id == Id;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        public override string ToString()
        {
            return $"{ServerType}://{ServerHostname}:{Serverport}/{Id}";
        }
    }
}
