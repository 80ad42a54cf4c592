public class Notification {
    public static void show(string title, string text, int time) {
    }
}
