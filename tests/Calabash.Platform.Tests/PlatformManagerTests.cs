/*
 * Checks what the platform manager built from the plug-in folder and the cloud descriptors. It
 * expects one entry per id at the highest version, with names and endpoints filled in from the
 * cloud. It then checks that CloudProvider answers from its cache file while Servers.CloudDown is
 * set, and from the cloud again once that cache is damaged.
 */
using System;
using System.IO;
using System.Linq;
using Calabash.Platform.Common;
using Calabash.Platform.Model;
using Xunit;

namespace Calabash.Platform.Tests
{
    public class PlatformManagerTests
    {
        [Fact]
        public void KeepsHighestVersionPerIdFillsFromCloudAndFallsBackToCache()
        {
            var descriptors = Servers.Calabash.PlatformDescriptorList.OrderBy(p => p.Id).ToList();

            // The plug-in classes offer id test at versions 1.9, 2.0 and 2.1, and only one entry
            // per id may remain.
            Assert.Equal(new[] { "dead", "test" }, descriptors.Select(p => p.Id));
            var test = descriptors[1];
            // The kept entry must be version 2.1, the highest of the three.
            Assert.Equal((2, 1), (test.MainVersion, test.SubVersion));
            Assert.Equal(("Name-test", "Name-test直播平台"), (test.ShortName, test.FullName));
            Assert.Equal("127.0.0.1", Assert.IsType<TcpServerEndpoint>(Assert.Single(test.EndpointList)).IPAddr);
            Assert.Equal(new[] { "dead", "test" }, Servers.Calabash.PlatformServiceList.Select(p => p.Descriptor.Id).OrderBy(p => p));

            Servers.CloudDown = true;
            try
            {
                // With the cloud down, these answers can only come from the cache written by the
                // earlier requests.
                var cached = CloudProvider.Instance.GetDescriptors(new[] { "test", "dead" });
                Assert.Equal("Name-dead", cached["dead"].Item2.Name);
                Assert.IsType<TcpServerEndpoint>(Assert.Single(cached["test"].Item2.EndpointList));
            }
            finally
            {
                // CloudDown is reset even if an assertion fails, so later tests see the cloud up.
                Servers.CloudDown = false;
            }

            // A damaged cache counts as none, and the cloud's answer still comes through.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "descriptor.cache"), "{");
            Assert.Equal("Name-dead", CloudProvider.Instance.GetDescriptors(new[] { "test", "dead" })["dead"].Item2.Name);
        }
    }
}
