internal static class McpBridge {
    /// <summary>
    /// Writes the reply for the agent that started this process. It reads strict UTF-8, so no byte
    /// order mark is written, and the bytes are flushed before the process exits.
    /// </summary>
    internal static void WriteUtf8(System.IO.Stream output,string text) {
        byte[] bytes=new System.Text.UTF8Encoding(false).GetBytes(text);
        output.Write(bytes,0,bytes.Length);
        output.Flush();
    }
}
