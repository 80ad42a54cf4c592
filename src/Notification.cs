public class Notification {
    // The desktop build has no notification service: the notification is one line on standard output.
    public static void show(string title, string text, int time) {
        // The time argument is only printed; nothing removes the line afterwards.
        System.Console.WriteLine("Notification: " + title + ": " + text + " (" + time + ")");
    }
}
