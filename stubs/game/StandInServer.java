// Part of the stand-in for the Minecraft server (see stubs/CalbeTia.Stub/Program.cs): the console of a dedicated server.
import java.io.BufferedReader;
import java.io.IOException;
import java.io.InputStream;
import java.io.InputStreamReader;
import java.io.Reader;
import java.nio.charset.StandardCharsets;
import java.nio.file.Files;
import java.nio.file.Path;
import java.time.LocalTime;
import java.time.format.DateTimeFormatter;
import java.util.Properties;

public final class StandInServer
{
    private static final DateTimeFormatter TIME = DateTimeFormatter.ofPattern("HH:mm:ss");

    public static void main(String[] args) throws IOException, InterruptedException
    {
        boolean nogui = false;
        for (String arg : args)
        {
            nogui |= arg.equals("nogui") || arg.equals("--nogui");
        }

        log("ServerMain/INFO", "Stand-in Minecraft server, Java " + System.getProperty("java.version") + (nogui ? ", nogui" : ", no GUI in the stand-in"));
        if (!eulaAccepted())
        {
            log("ServerMain/INFO", "You need to agree to the EULA in order to run the server. Go to eula.txt for more info.");
            System.exit(1);
        }

        log("Server thread/INFO", "Starting minecraft server version " + version());
        log("Server thread/INFO", "Done (0.123s)! For help, type \"help\"");

        BufferedReader console = new BufferedReader(new InputStreamReader(System.in, StandardCharsets.UTF_8));
        String line;
        while ((line = console.readLine()) != null)
        {
            String command = line.trim();
            if (command.startsWith("/"))
            {
                command = command.substring(1);
            }

            if (command.isEmpty())
            {
                continue;
            }
            else if (command.equals("help"))
            {
                log("Server thread/INFO", "/help, /list, /say <message>, /stop");
            }
            else if (command.equals("say") || command.startsWith("say "))
            {
                log("Server thread/INFO", "[Server] " + command.substring(3).trim());
            }
            else if (command.equals("list"))
            {
                log("Server thread/INFO", "There are 0 of a max of 20 players online: ");
            }
            else if (command.equals("stop"))
            {
                log("Server thread/INFO", "Stopping the server");
                System.exit(0);
            }
            else
            {
                log("Server thread/INFO", "Unknown command");
            }
        }

        // Like the real server: a closed console does not stop it.
        Thread.currentThread().join();
    }

    private static boolean eulaAccepted() throws IOException
    {
        Path eula = Path.of("eula.txt");
        if (!Files.exists(eula))
        {
            log("ServerMain/WARN", "Failed to load eula.txt");
            Files.writeString(eula, "#By changing the setting below to TRUE you are indicating your agreement to our EULA (https://aka.ms/MinecraftEULA).\neula=false\n");
            return false;
        }

        Properties properties = new Properties();
        try (Reader reader = Files.newBufferedReader(eula, StandardCharsets.UTF_8))
        {
            properties.load(reader);
        }
        return "true".equalsIgnoreCase(properties.getProperty("eula", "").trim());
    }

    private static String version() throws IOException
    {
        try (InputStream stream = StandInServer.class.getResourceAsStream("/version.txt"))
        {
            return stream == null ? "unknown" : new String(stream.readAllBytes(), StandardCharsets.UTF_8).trim();
        }
    }

    private static void log(String thread, String message)
    {
        System.out.println("[" + LocalTime.now().format(TIME) + "] [" + thread + "]: " + message);
        System.out.flush();
    }
}
