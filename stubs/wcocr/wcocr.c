/*
 * Stand-in for wcocr.dll, built as libwcocr.so. The real library drives WeChat's OCR engine,
 * which cannot be had here; this one hands the image to Debian's tesseract (chi_sim+eng, read as
 * one block of text, as a chosen question region is) and reports what it reads in the JSON form
 * that OcrHelper.ParseOcrResult reads:
 *   {"errcode":0,"ocr_response":[{"text":"..."},...]}, one item for each line read.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

typedef void (*wechat_ocr_callback)(const char *result);

struct buffer {
    char *data;
    size_t length;
    size_t capacity;
};

static void append(struct buffer *buf, const char *text, size_t length)
{
    if (buf->length + length + 1 > buf->capacity) {
        buf->capacity = (buf->length + length + 1) * 2;
        buf->data = realloc(buf->data, buf->capacity);
    }
    memcpy(buf->data + buf->length, text, length);
    buf->length += length;
    buf->data[buf->length] = '\0';
}

static void append_text(struct buffer *buf, const char *text)
{
    append(buf, text, strlen(text));
}

/* Runs tesseract on the image and returns its text output, or NULL when it cannot be run. */
static char *run_tesseract(const char *image_path)
{
    int pipe_fds[2];
    if (pipe(pipe_fds) != 0)
        return NULL;

    pid_t pid = fork();
    if (pid < 0) {
        close(pipe_fds[0]);
        close(pipe_fds[1]);
        return NULL;
    }
    if (pid == 0) {
        dup2(pipe_fds[1], STDOUT_FILENO);
        close(pipe_fds[0]);
        close(pipe_fds[1]);
        execlp("tesseract", "tesseract", image_path, "stdout", "-l", "chi_sim+eng",
               "--psm", "6", "-c", "preserve_interword_spaces=1", (char *)NULL);
        _exit(127);
    }

    close(pipe_fds[1]);
    struct buffer output = {0};
    append(&output, "", 0);
    char chunk[4096];
    ssize_t count;
    while ((count = read(pipe_fds[0], chunk, sizeof chunk)) > 0)
        append(&output, chunk, (size_t)count);
    close(pipe_fds[0]);

    int status;
    if (waitpid(pid, &status, 0) != pid || !WIFEXITED(status) || WEXITSTATUS(status) != 0) {
        free(output.data);
        return NULL;
    }
    return output.data;
}

static void append_json_string(struct buffer *json, const char *text, size_t length)
{
    append_text(json, "\"");
    for (size_t i = 0; i < length; i++) {
        unsigned char c = (unsigned char)text[i];
        char escaped[8];
        if (c == '"' || c == '\\') {
            escaped[0] = '\\';
            escaped[1] = (char)c;
            append(json, escaped, 2);
        } else if (c < 0x20) {
            snprintf(escaped, sizeof escaped, "\\u%04x", c);
            append(json, escaped, 6);
        } else {
            append(json, (const char *)&text[i], 1);
        }
    }
    append_text(json, "\"");
}

/*
 * ocr_exe and wechat_dir name the WeChat engine, which this stand-in does not use; mode is
 * ignored too. Returns 0 when tesseract cannot be run, else calls callback once and returns 1.
 */
int wechat_ocr(const uint16_t *ocr_exe, const uint16_t *wechat_dir, const char *imgfn,
               wechat_ocr_callback callback, int mode)
{
    (void)ocr_exe;
    (void)wechat_dir;
    (void)mode;

    char *text = run_tesseract(imgfn);
    if (text == NULL)
        return 0;

    struct buffer json = {0};
    append_text(&json, "{\"errcode\":0,\"ocr_response\":[");
    int items = 0;
    for (char *line = text; *line != '\0';) {
        size_t length = strcspn(line, "\n");
        size_t trimmed = length;
        while (trimmed > 0 && (line[trimmed - 1] == ' ' || line[trimmed - 1] == '\r' || line[trimmed - 1] == '\f'))
            trimmed--;
        size_t start = 0;
        while (start < trimmed && (line[start] == ' ' || line[start] == '\f'))
            start++;
        if (start < trimmed) {
            if (items++ > 0)
                append_text(&json, ",");
            append_text(&json, "{\"text\":");
            append_json_string(&json, line + start, trimmed - start);
            append_text(&json, "}");
        }
        line += length;
        if (*line == '\n')
            line++;
    }
    append_text(&json, "]}");
    free(text);

    if (callback != NULL)
        callback(json.data);
    free(json.data);
    return 1;
}
