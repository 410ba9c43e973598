// Stand-in for the host SDK (VideoOS.Platform): a plug-in part the host starts in the background.
using System;
using System.Collections.Generic;

namespace VideoOS.Platform.Background
{
    /// <summary>
    /// Started by the host when its environment is one of <see cref="TargetEnvironments"/>.
    /// </summary>
    public abstract class BackgroundPlugin
    {
        public abstract Guid Id { get; }

        public abstract string Name { get; }

        public abstract void Init();

        public abstract void Close();

        public virtual List<EnvironmentType> TargetEnvironments
        {
            get { return new List<EnvironmentType> { EnvironmentType.Service }; }
        }
    }
}
