// Part of the stand-in for the Minecraft client (see stubs/CalbeTia.Stub/Program.cs): logs like the game, then exits.
import java.time.LocalTime;
import java.time.format.DateTimeFormatter;
import java.util.ArrayList;
import java.util.List;

public final class StandInClient
{
    private static final DateTimeFormatter TIME = DateTimeFormatter.ofPattern("HH:mm:ss");

    public static void main(String[] args) throws InterruptedException
    {
        String username = option(args, "--username", "Player");
        log("main/INFO", "Setting user: " + username);
        log("main/INFO", "Stand-in Minecraft client " + option(args, "--version", "unknown") + ", Java " + System.getProperty("java.version"));

        List<String> seen = new ArrayList<>();
        for (String name : new String[] { "--username", "--version", "--gameDir", "--server" })
        {
            String value = option(args, name, null);
            if (value != null)
            {
                seen.add(name + " " + value);
            }
        }
        log("main/INFO", "Arguments: " + String.join(" ", seen));

        if (crashRequested(args))
        {
            System.err.println("[" + LocalTime.now().format(TIME) + "] [Render thread/ERROR]: Stand-in client crashed on request (--crash, STANDIN_CRASH=1 or -Dstandin.crash=true)");
            System.err.flush();
            System.exit(1);
        }

        log("Render thread/INFO", "Stopping!");
        Thread.sleep(300);
        System.exit(0);
    }

    private static boolean crashRequested(String[] args)
    {
        for (String arg : args)
        {
            if (arg.equals("--crash"))
            {
                return true;
            }
        }
        return "1".equals(System.getenv("STANDIN_CRASH")) || Boolean.getBoolean("standin.crash");
    }

    private static String option(String[] args, String name, String fallback)
    {
        for (int i = 0; i + 1 < args.length; i++)
        {
            if (args[i].equals(name))
            {
                return args[i + 1];
            }
        }
        return fallback;
    }

    private static void log(String thread, String message)
    {
        System.out.println("[" + LocalTime.now().format(TIME) + "] [" + thread + "]: " + message);
        System.out.flush();
    }
}
