/*
 * Discovers platform plug-ins from DLLs in the Platforms folder beside the executable, asks each
 * one to describe itself, and exposes the result as platform descriptors and platform services.
 * All discovery runs once, in the static constructor. Common DLLs are loaded, plug-in types
 * implementing IConfigureService are instantiated, and only the newest configuration per
 * descriptor Id is kept. A background task then fills each descriptor from cloud data. The static
 * AutoResetEvent is signalled when that task ends, and both interface getters wait on it before
 * building their lazily cached lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Calabash.Platform.ServiceContract;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using Calabash.Common;
using Calabash.Platform.Protocol.ServerContract;
using Calabash.Platform.Model;
using System.Threading;

namespace Calabash.Platform.Common
{
    [Inject]
    class PlatformManager : ICalabashService
    {
        /// <summary>
        /// Plug-in folder. If it is missing, the static constructor signals completion at once and
        /// Configures stays an empty list, so both getters return empty lists.
        /// </summary>
        static string platformsAssemblyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Platforms");
        
        static string commonAssemblyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Common");
        static string x64 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Common", "x64");
        static string x86 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Common", "x86");
        static Type configureType = typeof(IConfigureService);
        
        /// <summary>
        /// Starts unsignalled and first becomes signalled when startup ends. After that, each
        /// getter takes it and sets it back, so only one getter runs its body at a time.
        /// </summary>
        static AutoResetEvent complete = new AutoResetEvent(false);

        static Log4 log4 = new Log4();

        /// <summary>
        /// Shared by every instance; once startup finishes it holds the single newest configuration
        /// per descriptor Id.
        /// </summary>
        static List<Configure> Configures = new List<Configure>();

        static PlatformManager()
        {
            #region 初始化AppDomain
            List<Configure> configList = new List<Configure>();
            List<Type> configureTypeList = new List<Type>();
            if (!Directory.Exists(platformsAssemblyPath))
            {
                complete.Set();
                return;
            }
            // Names are kept without extension because AppDomain.Load takes an assembly name, not
            // a path.
            List<string> commonFile = Directory.GetFiles(commonAssemblyPath).Where(p => Path.GetExtension(p) == ".dll").Select(p => Path.GetFileNameWithoutExtension(p)).ToList();
            List<string> files = Directory.GetFiles(platformsAssemblyPath).Where(p => Path.GetExtension(p) == ".dll").Select(p => Path.GetFileNameWithoutExtension(p)).ToList();

            // Load resolves plug-ins by simple name from these folders, the bitness one included
            // where it exists.
            string[] paths = { platformsAssemblyPath, commonAssemblyPath, (Environment.Is64BitProcess ? x64 : x86) };
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                // Tries the plug-in folder, then the common folder, then the bitness folder, and
                // loads the first name.dll found; returning null lets the runtime report the load
                // failure.
                string file = paths.Select(p => Path.Combine(p, new AssemblyName(e.Name).Name + ".dll")).FirstOrDefault(File.Exists);
                return file == null ? null : Assembly.LoadFrom(file);
            };

            // Common assemblies are loaded into the domain ahead of any plug-in assembly.
            commonFile.ForEach(p => AppDomain.CurrentDomain.Load(p));

            files.ForEach(p =>
            {
                Assembly asm = AppDomain.CurrentDomain.Load(p);
                // Only concrete, non-generic types implementing IConfigureService qualify, and one
                // plug-in DLL may contribute several.
                var typeList = asm.GetTypes().Where(x => !x.IsAbstract && !x.IsGenericType && configureType.IsAssignableFrom(x)).ToList();
                configureTypeList.AddRange(typeList);
            });
            configureTypeList.ForEach(p =>
            {
                // GetConstructors returns only public constructors, and All is true on an empty
                // set. A type with no public constructor, or whose public constructors all take
                // parameters, is therefore skipped, since Activator.CreateInstance below needs a
                // public parameterless one.
                if (p.GetConstructors().All(x => x.GetParameters().Count() > 0))
                    return;             
                IConfigureService service = Activator.CreateInstance(p) as IConfigureService;
                configList.Add(service.GetConfigure());
            });

            // Keeps one configuration per descriptor Id, ordered by highest MainVersion and then
            // SubVersion: for one Id at 1.5, 2.0 and 2.3, the 2.3 configuration wins. Null
            // configurations are dropped before grouping.
            IEnumerable<Configure> newestConfigList = (from r in configList where r != null group r by r.Descriptor.Id into g select g.OrderByDescending(x => x.MainVersion).ThenByDescending(x => x.SubVersion).FirstOrDefault());

            Configures = newestConfigList.Where(p => p != null).ToList();

            Configures.ForEach(p =>
            {
                // Copies the winning version onto the descriptor, so consumers that only see the
                // descriptor also see the version.
                p.Descriptor.MainVersion = p.MainVersion;
                p.Descriptor.SubVersion = p.SubVersion;
            });
            //非阻塞式 加载云端数据到 已配置的频道
            Task.Factory.StartNew(() =>
            {
                // Runs on a pool thread, so the static constructor returns without waiting for the
                // cloud.
                var descriptors = CloudProvider.Instance.GetDescriptors(Configures.Select(p => p.Descriptor.Id).ToList());
                // An entry without data is left out, so it can't stop the others being filled.
                var configInfoList = (from r1 in Configures join r2 in descriptors.Where(x => x.Value.Item2 != null) on r1.Descriptor.Id equals r2.Key select new { config = r1, descriptor = r2.Value.Item2 });
                configInfoList.ToList().ForEach(p =>
                {
                    // Fields not set here keep whatever GetConfigure produced. Null lists from the
                    // cloud become empty ones, so callers need no null checks.
                    p.config.Descriptor.ShortName = p.descriptor.Name;
                    p.config.Descriptor.FullName = String.Format("{0}直播平台", p.descriptor.Name);
                    p.config.Descriptor.WebUrl = p.descriptor.WebUrl;
                    p.config.Descriptor.LogoImag = p.descriptor.LogoImagUrl;
                    p.config.Descriptor.CurrencyList = p.descriptor.CurrencyList == null ? new List<PlatformCurrency>() : p.descriptor.CurrencyList;
                    // Matched by name against the currency list assigned just above; stays null
                    // when no currency carries the default name.
                    p.config.Descriptor.DefaultCurrency = p.config.Descriptor.CurrencyList.Where(x => x.Name == p.descriptor.DefaultCurrencyName).FirstOrDefault();
                    p.config.Descriptor.FaceList = p.descriptor.FaceList == null ? new List<Face>() : p.descriptor.FaceList;
                    p.config.Descriptor.FaceTagStartWith = p.descriptor.FaceTagStartWith == null ? new List<string>() : p.descriptor.FaceTagStartWith;
                    p.config.Descriptor.GradeList = p.descriptor.UserGradeList == null ? new List<UserGrade>() : p.descriptor.UserGradeList;
                    p.config.Descriptor.Titles = p.descriptor.Titles == null ? new List<UserTitle>() : p.descriptor.Titles;
                    p.config.Descriptor.GiftList = p.descriptor.GiftList == null ? new List<Gift>() : p.descriptor.GiftList;
                    p.config.Descriptor.RoomGiftList = p.descriptor.RoomGiftList == null ? new List<Gift>() : p.descriptor.RoomGiftList;
                    p.config.Descriptor.ActionMap = p.descriptor.ActionMap == null ? new ActionMap() : p.descriptor.ActionMap;
                    p.config.Descriptor.EndpointList = p.descriptor.EndpointList == null ? new List<ServerEndpoint>() : p.descriptor.EndpointList;
                    p.config.Descriptor.Template = p.descriptor.DanmuTemplate == null ? new DanmuDisplayTemplate() : p.descriptor.DanmuTemplate;
                    p.config.OtherConfig = p.descriptor.OtherConfig == null ? new Dictionary<string, string>() : p.descriptor.OtherConfig;

                });

            }).ContinueWith((t) =>
            {
                // The continuation runs whether the fill succeeded or faulted, so the event is
                // always set and the getters are not left waiting. A fault is only logged, and the
                // descriptors may then be partly filled or not filled at all.
                if (t.IsFaulted) log4.Error(t.Exception);
                complete.Set();
            });

            #endregion
        }

        List<PlatformDescriptor> DescriptorList = null;

        IEnumerable<PlatformDescriptor> ICalabashService.PlatformDescriptorList
        {
            get
            {
                // Blocks until startup has signalled. The list is cached per instance and refers
                // to the same descriptor objects held in Configures.
                complete.WaitOne();
                if (DescriptorList == null)
                {
                    DescriptorList = Configures.Select(p => p.Descriptor).ToList();
                }
                // Re-signals the event for the next caller; without this, every later getter call
                // would block forever.
                complete.Set();
                return DescriptorList;
            }
        }

        List<IPlatformService> ServiceList = null;

        IEnumerable<IPlatformService> ICalabashService.PlatformServiceList
        {
            get
            {
                complete.WaitOne();
                if (ServiceList == null)
                {
                    // Each manager instance creates its own PlatformService objects, but they all
                    // wrap the shared Configure objects.
                    ServiceList = Configures.Select(p =>
                    {
                        IPlatformService service = new PlatformService(p, log4);
                        return service;
                    }).ToList();
                }
                complete.Set();

                return ServiceList;
            }
        }
    }
}
