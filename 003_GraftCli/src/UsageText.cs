/*
 * Holds the program's help text in two languages, English and Russian, and hands out the one that
 * fits the current interface language. Full compares Texts.Language with "ru" using ordinary
 * string equality. Only that exact value selects the Russian text. Any other value, including
 * "ru-RU", "RU" or null, falls back to English. Hint does not use either constant: it looks up its
 * text under a fixed key through Texts.Get, so the short hint and the full help come from separate
 * places. A change to the commands or exit codes has to be made in both constants and in the
 * hint's text.
 */
namespace Graft.Cli;
using Graft.Core.Text;

/// <summary>
/// The help text of the command line interface, in English and in Russian;
/// <see cref="Full"/> picks the one of the interface language.
/// </summary>
internal static class UsageText
{
    /// <summary>
    /// This is a C# raw string literal, so the column of the closing triple quote sets the left
    /// margin: that much leading whitespace is stripped from every line. Any content line indented
    /// less than the closing quote is a compile error. The comment before the literal does not
    /// change its value. In the usage list, descriptions start at one fixed column. When a
    /// command's syntax reaches that column, its description moves to the next line at the same
    /// column, so edits should keep that alignment.
    /// </summary>
    private const string FullEn =
        /* language=text */
        """
        graft: a git client with a structural diff of .uasset/.umap and other formats, output for people and agents.

        Usage:
          graft status [--json [--pretty]]               the branch and the changed files
          graft branches [--json [--pretty]]             local and remote branches: current, upstream, ahead/behind
          graft commit -m <message> [--amend] [--json [--pretty]]
                                                         commit the index as it is (nothing staged: code 1)
          graft branch create <name> [--from <revision>] [--json [--pretty]]
                                                         create a branch at HEAD (or the revision) and switch to it
          graft switch <branch> [--json [--pretty]]      switch to a local branch or to a remote one (origin/x)
          graft fetch [--json [--pretty]]                fetch all remotes with pruning (progress on stderr)
          graft pull [--json [--pretty]]                 fast-forward the current branch from its upstream
          graft push [--json [--pretty]]
                                                         push the current branch; a branch without upstream is published and tracked
          graft locks [--json [--pretty]]                Git LFS locks of the remote (path, owner, id); no LFS or remote: code 3
          graft diff <path> [--json [--pretty]] [--all]  the working copy of a file against HEAD
          graft show <revision> [path] [--json [--pretty]] [--all]
                                                         a commit and the files it changed; with a path, the diff of that file in the commit
          graft conflicts [--json [--pretty]]            files with a merge conflict and their stages
          graft merge <path> [--take <conflict>=ours|theirs|base ...] [--save] [--json [--pretty]]
                                                         preview of the structural merge of a conflicted file;
                                                         with --save the result is written to the file and staged (Unreal assets)
          graft hunks <path> [--staged] [--json [--pretty]]
                                                         numbered hunks and lines of a file (working copy against the index; --staged: index against HEAD)
          graft stage|unstage <path> (--hunk <hunks> | --lines <hunk>:<lines>) ... [--json [--pretty]]
                                                         stage / unstage the chosen hunks or lines of a text file
          graft discard <path> (--hunk <hunks> | --lines <hunk>:<lines>) ... --yes [--json [--pretty]]
                                                         discard the chosen hunks or lines in the working copy (cannot be undone, needs --yes)
          graft rebase plan <upstream> [--onto <rev>] [--json [--pretty]]
                                                         the commits upstream..HEAD as a plan (save the JSON to a file and edit it: order, action, message)
          graft rebase start --plan <file> [--autostash] [--json [--pretty]]
                                                         run the plan (pick, reword, edit, squash, fixup, drop); with working copy changes only with --autostash
          graft rebase continue|skip|abort|status [--json [--pretty]]
                                                         continue, skip the commit, abort or show the state of the rebase
          graft bisect start <bad> <good>... [--json [--pretty]]
                                                         start searching for the commit that brought a bug; the commit to check is checked out
          graft bisect good|bad|skip [<revision>] [--json [--pretty]]
                                                         mark the commit under test (or the given one); in JSON: state.stepsRemaining, state.firstBad
          graft bisect status|reset [--json [--pretty]]  the state of the search / finish it and return to the original branch
          graft submodule list [--recursive] [--json [--pretty]]
                                                         submodules: path, name, address, commit and state (ok, notInitialized, modifiedCommit, conflict)
          graft submodule update [--init] [--recursive] [<path>...] [--json [--pretty]]
                                                         bring submodules to the recorded commits (--init: initialize them too)
          graft submodule sync [--recursive] [<path>...] [--json [--pretty]]
                                                         copy the addresses from .gitmodules into the repository settings
          graft textconv <file>                         stable text of a structured file (for git diff, textconv)
          graft difftool <old> <new> [--json [--pretty]] [--all]
                                                         compare two files by path (for git difftool; works outside a repository)
          graft clone <address> <folder> [--json [--pretty]]
                                                         clone a repository into a new or empty folder (progress on stderr)
          graft git-instances [--json [--pretty]]        git installations on this machine: path, version, usable (2.36 or newer)
          graft account list [--json [--pretty]]         hosting accounts (tokens are kept only in the OS store)
          graft account add --provider github|gitlab|bitbucket [--server <URL>] (--token-stdin | --device [--client-id <id>])
                                                         add an account: a token on standard input or an OAuth sign-in in the browser
                                                         (the code and the address go to stderr); a token as an argument is refused
          graft account remove <id>                      remove an account and its token
          graft account test <id>                        check the stored token with the server
          graft stash list|show <n> [path]|push [-m text] [-u] [path ...]|apply [n]|pop [n]|drop <n> --yes
                                                         stashed changes; show: the files of an entry or the diff of a file (structural too)
          graft tag list | create <name> [commit] [-m text] | delete <name> --yes | push <name>|--all [--remote <name>]
                                                         tags: with -m the tag is annotated
          graft cherry-pick|revert <commit> [--mainline <n>] | --continue | --abort   [--json [--pretty]]
                                                         carry over or revert a commit; a merge commit needs --mainline
          graft reflog [--branch <name>] [--limit <n>] [--skip <n>] [--json [--pretty]]   the log of HEAD or a branch
          graft undo [--mode keep|soft|mixed] [--yes] [--json [--pretty]]
                                                         move the current branch back to its previous reflog state; without --yes only the plan
          graft blame <path> [--rev <revision>] [--json [--pretty]]   who wrote each line of a file
          graft log [--author a] [--grep t] [--since d] [--until d] [--path p ...] [--follow] [--rev r|--branch b] [--limit n|--max n] [--skip n] [-- <path>...] [--json [--pretty]]
                                                         history with filters; --follow: the history of one file across renames
          graft version [--json [--pretty]]              the program version
          graft help                                     this help

        Options:
          --repo <folder>    the repository (the current folder by default; a subfolder of a repository works too)
          --json             JSON output with "schemaVersion": 1 (text otherwise); on one line by default
          --pretty           with --json: indented JSON (without --json it is an error, code 2)
          --all              diff: show the service differences too (editor state, recreated objects)
          --file <path>      the same as the <path> argument of diff
          --base HEAD        diff: compare the working copy with HEAD (the default)
          --from <rev>       diff: compare two revisions, the older one (e.g. HEAD~1)
          --to <rev>         diff: the newer revision (HEAD by default)
          --hunk <1,3>       stage/unstage/discard: hunk numbers (from graft hunks); can repeat
          --lines <2:3-5,8>  stage/unstage/discard: lines of hunk 2 (3 to 5 and 8; line numbers from graft hunks, context counts but is not taken)
          --take <conflict>=<side>  merge: pick a side for a conflict by its path (the path field in JSON); can repeat
          --amend            commit: replace the last commit
          --log-level <level>  Trace, Debug, Information, Warning, Error, None (the log goes to stderr and a file)

        The path of diff is relative to the current folder (as in git) or absolute; the file must be inside the working copy.
        Text output shows paths relative to the current folder, JSON (the path field) from the working copy root, with "/".
        Service-only differences of an asset (editor state, layout, unparsed data) also give code 1; in JSON the kind field tells them apart.

        Exit codes:
          0   success; diff: no differences, conflicts: no conflicts, merge: no conflicts or all resolved
          1   diff found differences; conflicts found conflicts; merge: unresolved conflicts remain; commit: the index is empty; cherry-pick, revert, stash apply|pop: conflicts
          2   command line error (merge: the file is not in conflict or has no conflict with that path); no --yes confirmation; no --mainline
          3   the repository did not open, git or Git LFS failed, or the lock server is unreachable
          4   the asset cannot be compared or merged structurally (format not supported, LFS object not downloaded, too large, a version not parsed);
              merge --save: the merge cannot be written (the reason is on stderr)
          5   internal error (see the log)
          6   hosting account: token rejected, server unreachable, rate limit exceeded, secret store unavailable
          130 interrupted (Ctrl+C)

        stdout holds only the data of the command; error messages and the log go to stderr.
        """;

    /// <summary>
    /// Russian counterpart of FullEn, returned by Full only when Texts.Language is exactly "ru". It
    /// follows the English text section by section, in the same order of commands, options and exit
    /// codes, and uses the same alignment column. Any command, option or exit code added to or
    /// removed from one text needs the same change here. The raw literal indentation rule applies
    /// here too: no line may start to the left of the closing triple quote.
    /// </summary>
    private const string FullRu =
        /* language=text */
        """
        graft — git-клиент для проектов Unreal Engine: структурный дифф .uasset/.umap, вывод для людей и агентов.

        Использование:
          graft status [--json [--pretty]]               ветка и изменённые файлы
          graft branches [--json [--pretty]]             локальные и удалённые ветки: текущая, upstream, впереди/позади
          graft commit -m <сообщение> [--amend] [--json [--pretty]]
                                                         зафиксировать индекс как есть (в индексе пусто — код 1)
          graft branch create <имя> [--from <ревизия>] [--json [--pretty]]
                                                         создать ветку от HEAD (или ревизии) и переключиться на неё
          graft switch <ветка> [--json [--pretty]]       переключиться на локальную ветку или удалённую (origin/x)
          graft fetch [--json [--pretty]]                получить изменения из всех удалённых репозиториев с очисткой (прогресс — в stderr)
          graft pull [--json [--pretty]]                 обновить текущую ветку из удалённой (только fast-forward)
          graft push [--json [--pretty]]
                                                         отправить текущую ветку; ветка без upstream публикуется и начинает отслеживаться
          graft locks [--json [--pretty]]                блокировки Git LFS на remote (путь, владелец, id); нет LFS или remote — код 3
          graft diff <путь> [--json [--pretty]] [--all]  рабочая копия файла против HEAD
          graft show <ревизия> [путь] [--json [--pretty]] [--all]
                                                         коммит и изменённые им файлы; с путём — дифф этого файла в коммите
          graft conflicts [--json [--pretty]]            файлы с конфликтом слияния и их стадии
          graft merge <путь> [--take <конфликт>=ours|theirs|base ...] [--save] [--json [--pretty]]
                                                         предпросмотр структурного слияния файла с конфликтом;
                                                         с --save результат записывается в файл и добавляется в индекс (ассеты Unreal)
          graft hunks <путь> [--staged] [--json [--pretty]]
                                                         куски и строки файла с номерами (рабочая копия против индекса; --staged — индекс против HEAD)
          graft stage|unstage <путь> (--hunk <куски> | --lines <кусок>:<строки>) ... [--json [--pretty]]
                                                         добавить в индекс / снять с индекса выбранные куски или строки текстового файла
          graft discard <путь> (--hunk <куски> | --lines <кусок>:<строки>) ... --yes [--json [--pretty]]
                                                         отменить выбранные куски или строки в рабочей копии (необратимо, нужен --yes)
          graft rebase plan <upstream> [--onto <рев>] [--json [--pretty]]
                                                         коммиты upstream..HEAD как план (JSON можно сохранить в файл и править: порядок, action, message)
          graft rebase start --plan <файл> [--autostash] [--json [--pretty]]
                                                         выполнить план (pick, reword, edit, squash, fixup, drop); с изменениями в рабочей копии — только с --autostash
          graft rebase continue|skip|abort|status [--json [--pretty]]
                                                         продолжить, пропустить коммит, прервать или показать состояние перебазирования
          graft bisect start <плохая> <хорошая>... [--json [--pretty]]
                                                         начать поиск коммита, внёсшего ошибку; в рабочую копию выписывается коммит для проверки
          graft bisect good|bad|skip [<ревизия>] [--json [--pretty]]
                                                         отметить проверяемый (или указанный) коммит; в JSON: state.stepsRemaining, state.firstBad
          graft bisect status|reset [--json [--pretty]]  состояние поиска / завершить поиск и вернуться на исходную ветку
          graft submodule list [--recursive] [--json [--pretty]]
                                                         подмодули: путь, имя, адрес, коммит и состояние (ok, notInitialized, modifiedCommit, conflict)
          graft submodule update [--init] [--recursive] [<путь>...] [--json [--pretty]]
                                                         привести подмодули к записанным коммитам (--init — и инициализировать)
          graft submodule sync [--recursive] [<путь>...] [--json [--pretty]]
                                                         перенести адреса из .gitmodules в настройки репозитория
          graft textconv <файл>                         стабильный текст структурного файла (для git diff, textconv)
          graft difftool <старый> <новый> [--json [--pretty]] [--all]
                                                         сравнение двух файлов по путям (для git difftool; можно вне репозитория)
          graft clone <адрес> <папка> [--json [--pretty]]
                                                         клонировать репозиторий в новую или пустую папку (прогресс — в stderr)
          graft git-instances [--json [--pretty]]        найденные на машине git: путь, версия, подходит ли (минимум 2.36)
          graft account list [--json [--pretty]]         аккаунты хостингов (токены хранятся только в хранилище ОС)
          graft account add --provider github|gitlab|bitbucket [--server <URL>] (--token-stdin | --device [--client-id <id>])
                                                         добавить аккаунт: токен со стандартного ввода или вход OAuth в браузере
                                                         (код и адрес выводятся в stderr); токен аргументом не принимается
          graft account remove <id>                      удалить аккаунт и его токен
          graft account test <id>                        проверить сохранённый токен на сервере
          graft stash list|show <n> [путь]|push [-m текст] [-u] [путь ...]|apply [n]|pop [n]|drop <n> --yes
                                                         припрятанные изменения; show — файлы записи или дифф файла (в т.ч. структурный)
          graft tag list | create <имя> [коммит] [-m текст] | delete <имя> --yes | push <имя>|--all [--remote <имя>]
                                                         теги: с -m тег аннотированный
          graft cherry-pick|revert <коммит> [--mainline <n>] | --continue | --abort   [--json [--pretty]]
                                                         перенос или отмена коммита; для коммита слияния нужен --mainline
          graft reflog [--branch <имя>] [--limit <n>] [--skip <n>] [--json [--pretty]]   журнал HEAD или ветки
          graft undo [--mode keep|soft|mixed] [--yes] [--json [--pretty]]
                                                         вернуть текущую ветку на предыдущее состояние её reflog; без --yes — только план
          graft blame <путь> [--rev <ревизия>] [--json [--pretty]]   авторство строк файла
          graft log [--author т] [--grep т] [--since д] [--until д] [--path п ...] [--follow] [--rev р|--branch в] [--limit n|--max n] [--skip n] [-- <путь>...] [--json [--pretty]]
                                                         история с фильтрами; --follow — история одного файла через переименования
          graft version [--json [--pretty]]              версия программы
          graft help                                     эта справка

        Параметры:
          --repo <каталог>   репозиторий (по умолчанию текущий каталог; подходит и подкаталог репозитория)
          --json             вывод в JSON со схемой "schemaVersion": 1 (иначе текст); по умолчанию в одну строку
          --pretty           с --json: JSON с отступами (без --json — ошибка, код 2)
          --all              diff: показать и служебные различия (состояние редактора, пересозданные объекты)
          --file <путь>      то же, что аргумент <путь> у diff
          --base HEAD        diff: сравнение рабочей копии с HEAD (по умолчанию)
          --from <rev>       diff: сравнить две ревизии, старая (например HEAD~1)
          --to <rev>         diff: новая ревизия (по умолчанию HEAD)
          --hunk <1,3>       stage/unstage/discard: номера кусков (из graft hunks); повторяется
          --lines <2:3-5,8>  stage/unstage/discard: строки куска 2 (3–5 и 8; номера строк из graft hunks, контекст считается, но не берётся)
          --take <конфликт>=<сторона>  merge: выбрать сторону для конфликта по его пути (поле path в JSON); повторяется
          --amend            commit: заменить последний коммит
          --log-level <уровень>  Trace, Debug, Information, Warning, Error, None (журнал идёт в stderr и файл)

        Путь у diff — относительно текущего каталога (как в git) или абсолютный; файл должен лежать внутри рабочей копии.
        В тексте пути показываются относительно текущего каталога, в JSON (поле path) — от корня рабочей копии, с «/».
        Только служебные различия ассета (состояние редактора, раскладка, неразобранное) тоже дают код 1; в JSON их вид различает поле kind.

        Коды возврата:
          0   успех; для diff — различий нет, для conflicts — конфликтов нет, для merge — конфликтов нет или все решены
          1   diff нашёл различия; conflicts нашёл конфликты; merge — остались нерешённые конфликты; commit — индекс пуст; cherry-pick, revert, stash apply|pop — конфликты
          2   ошибка командной строки (у merge: файл не в конфликте или нет конфликта с таким путём); нет подтверждения --yes; нет --mainline
          3   репозиторий не открылся, git или Git LFS завершился с ошибкой, сервер блокировок недоступен
          4   ассет нельзя сравнить или слить структурно (формат не поддерживается, LFS-объект не скачан, слишком большой, версия не разобрана);
              merge --save: слияние нельзя записать (причина в stderr)
          5   внутренняя ошибка (подробности в журнале)
          6   аккаунт хостинга: токен отклонён, сервер недоступен, превышен лимит, хранилище секретов недоступно
          130 прервано (Ctrl+C)

        stdout содержит только данные команды, сообщения об ошибках и журнал — в stderr.
        """;

    /// <summary>The help text of this command line interface, in the language of the interface.</summary>
    public static string Full => Texts.Language == "ru" ? FullRu : FullEn;

    /// <summary>The short hint the program prints to the error stream next to its messages.</summary>
    public static string Hint => Texts.Get("Cli.UsageText.Hint");
}
