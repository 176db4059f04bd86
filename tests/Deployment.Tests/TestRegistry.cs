using System;
using System.IO;

namespace Talrelor.Deployment.Tests
{
    internal static class TestRegistry
    {
        // Mono reads MONO_REGISTRY_PATH when the registry is first touched, so HKLM is pointed at a
        // temp folder before any test uses it (unless the test command already set it).
        public static void Use()
        {
            if (Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") == null)
            {
                string path = Path.Combine(Path.GetTempPath(), "dm-registry-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(path);
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", path);
            }
        }
    }
}
