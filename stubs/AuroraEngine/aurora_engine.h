/*
 * Stand-in for the native calculation engine (Aurora.Adapter.dll, Aurora.Xml.dll and
 * Aurora.Calculation.dll), which is not in this repo. It is a plain engine that lets
 * Aurora.Host run jobs: one library, libAuroraEngine.so, mapped to all three DLL names by
 * Aurora.Host.exe.config.
 *
 * The Xml and Calculation entry points are imported under their decorated names (such as
 * _AuroraXmlCountTables@8); an ELF linker keeps '@' for symbol versions, so the library exports
 * them undecorated (AuroraXmlCountTables) and the dllentry lines of Aurora.Host.exe.config map
 * the decorated names to them.
 *
 * Strings from Aurora.Host arrive as UTF-16; callbacks marked LPWStr get UTF-16, the others
 * UTF-8 (Mono's default string marshaling). A returned BSTR is a UTF-16 buffer preceded by its
 * byte length in 4 bytes, allocated with malloc, as Mono on Linux frees one.
 *
 * The job data is read line by line. Each line is reported as a script line, then acted on.
 * Blank lines and lines starting with '#' do nothing else. The command set:
 *
 *   LOG <level> <text>         a log line of that level
 *   PRINT <text>               printed text
 *   LINE <count>               blank output lines
 *   ARG <index>                asks for an argument and logs "ARG <index> = <value>"
 *   VAR <path>                 asks for a variable and logs "VAR <path> = <content>"
 *   WAIT <milliseconds>        waits; time spent paused does not count
 *   ERROR <text>               raises an error and waits until it is acknowledged; the
 *                              job then ends as cancelled (Aurora.Host cancels on an error)
 *   TABLE <name> <value>...    a table of numbers, handed to XmlOutput when the job ends
 *
 * Progress is reported after each line (position of total lines), and while the tables are
 * produced the stage markers (total 0xFFFFFFFF, position 1 to 4) are sent. The job ends with
 * EndExecution: status 1 when it ran to its end, 0 when it was cancelled or raised an error.
 * Validation checks each line against the command set only, raises an error for the first line
 * that is not in it, and asks for nothing.
 *
 * The table XML handed to XmlOutput is <JOB NAME="..."><TABLE NAME="..."><V>1</V>...</TABLE></JOB>.
 * The calculated table is <TABLE NAME="..." COUNT="n" SUM="s" MEAN="m" MIN="a" MAX="b"/>.
 */
#ifndef AURORA_ENGINE_H
#define AURORA_ENGINE_H

#include <stdint.h>

typedef uint16_t wchar16;

typedef struct AuroraCallback {
    void (*error)(const wchar16 *message);
    void (*log_com)(int level, const wchar16 *text);
    void (*log_line)(int level, const char *line, int file_type, const char *file);
    void (*new_page)(void);
    void (*new_line)(int count);
    void (*print)(int size, const wchar16 *data);
    void (*start_progress)(void);
    void (*notify_progress)(uint32_t position, uint32_t previous, uint32_t total);
    void (*end_progress)(void);
    wchar16 *(*get_argument)(int index);
    void (*end_execution)(int status);
    void (*xml_parse)(const wchar16 *xml);
    void (*xml_vars)(const char *xml);
    void (*xml_output)(const char *xml);
    char *(*execute_vars)(const char *path);
} AuroraCallback;

#endif
