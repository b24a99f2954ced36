using System;

namespace ElveVel.Executor.Core
{
    /// <summary>A perturb-assembly request that cannot be read.</summary>
    public sealed class AssemblyPerturbRequestError : Exception
    {
        public AssemblyPerturbRequestError(string message) : base(message)
        {
        }
    }
}
