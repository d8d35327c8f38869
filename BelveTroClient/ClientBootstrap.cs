/*
 * Starts a desktop client by unpacking its embedded WebView2 assemblies, native loader and window
 * assembly into a per-build runtime folder, then opening the window through reflection. Main picks
 * a data folder from the command line and the executable's location, rejects any path that passes
 * through a reparse point, and refuses to run if previously unpacked files differ from the
 * embedded copies. With --check it only verifies the assemblies and loader and prints a status
 * line. Log writes steps to a file inside the data folder once Main has set logFile.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;

public static class ClientBootstrap
{
    /// <summary>
    /// Null until Main picks the data folder, so Log is a no-op for any earlier failure.
    /// </summary>
    private static string logFile;
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool SetDllDirectory(string path);
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] private static extern IntPtr LoadLibrary(string path);
    [DllImport("kernel32.dll", CharSet=CharSet.Ansi, SetLastError=true)] private static extern IntPtr GetProcAddress(IntPtr module,string name);
    [DllImport("kernel32.dll")] private static extern bool FreeLibrary(IntPtr module);
    [DllImport("user32.dll")] private static extern bool SetProcessDpiAwarenessContext(IntPtr context);
    /// <summary>
    /// Reduces the error to its innermost exception, so reflection wrappers around the real cause
    /// are skipped, and swallows any write failure so logging can never abort startup.
    /// </summary>
    public static void Log(string step, Exception error)
    {
        try
        {
            if (String.IsNullOrEmpty(logFile)) return;
            string line=DateTime.UtcNow.ToString("o")+" "+step;
            if (error!=null)
            {
                while(error.InnerException!=null) error=error.InnerException;
                line+=" "+error.GetType().FullName+": "+error.Message+Environment.NewLine+error.StackTrace;
            }
            File.AppendAllText(logFile,line+Environment.NewLine);
        }
        catch
        {
        }
    }
    [STAThread]
    public static int Main(string[] args)
    {
        bool check=(args.Length==1 && args[0]=="--check");
        try
        {
            // Consistent WebView2/DPI-gedrag.
            try{ SetProcessDpiAwarenessContext(new IntPtr(-4)); }catch{}
            bool host=(args.Length==1 && args[0]=="--host" && Path.GetFullPath(Application.ExecutablePath).Equals(@"F:\BelveTro\Dashboard\Desktop\BelveTro-Client.exe",StringComparison.OrdinalIgnoreCase) && File.Exists(@"F:\BelveTro\BelveTro-installatie.json"));
            string hash;
            using(Stream source=Assembly.GetExecutingAssembly().GetManifestResourceStream("ClientWindow.dll"))
            using(SHA256 sha=SHA256.Create())hash=BitConverter.ToString(sha.ComputeHash(source)).Replace("-","").Substring(0,16);
            // Check runs before and after creating the folder: first to reject an existing link in
            // the path, then to inspect the folder now in place.
            string data=check?Path.Combine(Path.GetDirectoryName(Application.ExecutablePath),"Controle"):host?@"F:\BelveTro\Dashboard\Desktop":Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BelveTroClient");Check(data);Directory.CreateDirectory(data);Check(data);
            logFile=Path.Combine(data,"opstart.log");
            Log("START "+(check?"controle":(host?"host":"client")),null);
            string root=Path.Combine(data,"Runtime",hash);
            Check(root); Directory.CreateDirectory(root); Check(root);
            Assembly self=Assembly.GetExecutingAssembly();
            foreach(string file in new[]{"Microsoft.Web.WebView2.Core.dll","Microsoft.Web.WebView2.WinForms.dll","ClientWindow.dll","WebView2Loader.dll"})
            {
                // The native loader is embedded once per bitness and is stored on disk under one
                // name, matching the current process.
                string resource=file=="WebView2Loader.dll"?(Environment.Is64BitProcess?"x64-loader":"x86-loader"):file;
                byte[] expected;
                using(Stream source=self.GetManifestResourceStream(resource))using(MemoryStream stream=new MemoryStream()){source.CopyTo(stream);expected=stream.ToArray();}
                string target=Path.Combine(root,file);
                if(File.Exists(target))
                {
                    Check(target);
                    // A file that already exists must match the embedded bytes exactly; any
                    // difference stops startup.
                    if(!SameHash(File.ReadAllBytes(target),expected))throw new Exception("Clientbestanden gewijzigd");
                }
                else using(FileStream stream=new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.Read))stream.Write(expected,0,expected.Length);
            }
            // Adds the runtime folder to the native DLL search path so the WebView2 loader is
            // found there.
            SetDllDirectory(root);
            AppDomain.CurrentDomain.AssemblyResolve+=delegate(object sender,ResolveEventArgs e)
            {
                string name=new AssemblyName(e.Name).Name;
                // Only the two WebView2 assemblies are redirected; returning null leaves every
                // other name to normal resolution.
                if(name!="Microsoft.Web.WebView2.Core"&&name!="Microsoft.Web.WebView2.WinForms")return null;
                return Assembly.LoadFrom(Path.Combine(root,name+".dll"));
            };
            Assembly app=Assembly.LoadFrom(Path.Combine(root,"ClientWindow.dll"));
            // Loading all types up front makes a missing or broken dependency fail here, inside
            // the logged try block, instead of later in the window.
            app.GetTypes();
            Log("ASSEMBLIES_OK",null);
            if(check)
            {
                // Check mode loads the native loader, confirms the expected export exists and
                // frees it again.
                IntPtr module=LoadLibrary(Path.Combine(root,"WebView2Loader.dll"));
                if(module==IntPtr.Zero)throw new Win32Exception(Marshal.GetLastWin32Error());
                try{if(GetProcAddress(module,"CreateCoreWebView2EnvironmentWithOptions")==IntPtr.Zero)throw new Exception("WebView2-loader ontbreekt");}finally{FreeLibrary(module);}
                Console.WriteLine("CLIENT_OK");
                Log("CLIENT_OK",null);
                return 0;
            }
            string profile=host?@"F:\BelveTro\Dashboard\Desktop\Browserprofiel":
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BelveTroClient","Browserprofiel");
            Check(profile);Directory.CreateDirectory(profile);Check(profile);
            Log("OPEN_WINDOW",null);
            // Run is static and takes the profile folder, start address and log path in that
            // order.
            app.GetType("ClientWindow").GetMethod("Run").Invoke(null,new object[]{profile,"https://dashboard.example",logFile});
            Log("WINDOW_CLOSED",null);
            return 0;
        }
        catch(Exception error)
        {
            Log("START_FAILED",error);
            if(check)Console.Error.WriteLine("CLIENT_FAILED");
            else MessageBox.Show("De BelveTro App-app kon niet starten. Opstartverslag: "+(logFile??"niet beschikbaar")+". Open het dashboard via https://dashboard.example.","BelveTro App",MessageBoxButtons.OK,MessageBoxIcon.Error);
            // A non-zero exit code marks any failure, in check mode as well.
            return 1;
        }
    }
    /// <summary>
    /// Walks from the full path up to the drive root, where GetDirectoryName returns null;
    /// components that do not exist yet are skipped.
    /// </summary>
    private static void Check(string path)
    {
        string current=Path.GetFullPath(path);
        while(!String.IsNullOrEmpty(current))
        {
            if(File.Exists(current)||Directory.Exists(current))
                if((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)
                    throw new Exception("Geen koppelingen toegestaan");
            current=Path.GetDirectoryName(current);
        }
    }
    /// <summary>
    /// Compares SHA-256 digests by OR-ing the XOR of every byte pair, so all 32 bytes are always
    /// examined and only identical digests leave diff at zero.
    /// </summary>
    private static bool SameHash(byte[] a,byte[] b){using(SHA256 sha=SHA256.Create()){byte[] ah=sha.ComputeHash(a),bh=sha.ComputeHash(b);if(ah.Length!=bh.Length)return false;int diff=0;for(int i=0;i<ah.Length;i++)diff|=ah[i]^bh[i];return diff==0;}}
}
