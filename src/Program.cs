/*
 * Entry point: runs the driver on the command-line arguments and returns its exit code.
 */
using AlreTro.Steps;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using Unity.Options;

namespace AlreTro
{
    public class Program
    {
        public static int Main (string[] args)
        {
            return new UnityDriver(args).RunDriver();
        }
    }
}
