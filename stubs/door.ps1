# STAND-IN: this script stands in for the product's door, the real image-processing scripts,
# which are not part of this project. It is run by VelteVanPs and speaks the door protocol
# (describe, run, preview) with small but real work on real files through Debian's ImageMagick
# (convert-im6.q16 and identify-im6.q16; plain convert/identify elsewhere).
param([Parameter(Position = 0)][string]$Verb = 'describe', [Parameter(ValueFromRemainingArguments)][string[]]$Rest = @())

$ErrorActionPreference = 'Stop'
$root = (Get-Location).Path
$esc = [char]27
$images = '.png', '.jpg', '.jpeg', '.gif', '.bmp', '.tif', '.tiff', '.webp'

function Tool([string]$name) {
    foreach ($candidate in "$name-im6.q16", $name, 'magick') {
        $found = Get-Command $candidate -CommandType Application -ErrorAction SilentlyContinue | Select-Object -First 1
        if ($found -and ($candidate -ne 'magick' -or $name -eq 'convert')) { return $found.Source }
    }
    return $null
}
$convert = Tool 'convert'
$identify = Tool 'identify'

# Lines go straight out, so that the window sees them while the door works.
function Event([hashtable]$data) { [Console]::Out.WriteLine('::door ' + ($data | ConvertTo-Json -Compress -Depth 5)) }
function Text($ru, $en) { [ordered]@{ title_ru = $ru; title = $en } }
function Field($id, $kind, $ru, $en, $extra = @{}) {
    $field = [ordered]@{ id = $id; kind = $kind; title_ru = $ru; title = $en }
    foreach ($key in $extra.Keys) { $field[$key] = $extra[$key] }
    $field
}
function Option($key, $ru, $en, $value = $key) { [ordered]@{ key = $key; title_ru = $ru; title = $en; value = $value } }

function Describe {
    $formats = 'png', 'jpg', 'jpeg', 'gif', 'bmp', 'tif', 'tiff', 'webp'
    $convertPage = [ordered]@{
        id = 'convert'; title_ru = 'Конвертация'; title = 'Convert'; icon = 'image'
        about_ru = 'Другой формат, качество и метаданные.'; about = 'Another format, quality and metadata.'
        source = $true; preview = $true; formats = $formats
        operations = @(
            [ordered]@{
                id = 'convert'; title_ru = 'Конвертировать'; title = 'Convert'; runs = $true
                description_ru = 'Каждое изображение источника в выбранный формат.'; description = 'Every image of the source into the chosen format.'
                parameters = @{ primary = $true }
                fields = @(
                    (Field 'format' 'select' 'Формат' 'Format' @{ default = 'png'; options = @((Option 'png' 'PNG' 'PNG'), (Option 'jpg' 'JPEG' 'JPEG'), (Option 'webp' 'WebP' 'WebP'), (Option 'gif' 'GIF' 'GIF')) }),
                    (Field 'depth' 'select' 'Глубина цвета' 'Colour depth' @{ options = @((Option 'same' 'Как есть' 'As is' $null), (Option '8' '8 бит' '8 bit' 8), (Option '16' '16 бит' '16 bit' 16)) }),
                    (Field 'background' 'radio' 'Прозрачность' 'Transparency' @{ default = 'keep'; options = @((Option 'keep' 'Оставить' 'Keep'), (Option 'white' 'На белом' 'On white'), (Option 'black' 'На чёрном' 'On black')) }),
                    (Field 'strip' 'checkbox' 'Убрать метаданные' 'Strip metadata' @{ default = $true; tooltip_ru = 'EXIF, ICC и комментарии не переносятся.'; tooltip = 'EXIF, ICC and comments are not carried over.' })
                )
            },
            [ordered]@{
                id = 'convert_lossy'; title_ru = 'Сжатие с потерями'; title = 'Lossy compression'; beside = 'convert'
                description_ru = 'Только для JPEG и WebP.'; description = 'JPEG and WebP only.'
                parameters = @{ visible_when = @{ format = @('jpg', 'webp') } }
                fields = @((Field 'quality' 'quality' 'Качество' 'Quality' @{ default = 85 }))
            }
        )
    }
    $resizePage = [ordered]@{
        id = 'resize'; title_ru = 'Размер'; title = 'Resize'; icon = 'maximize-2'
        about_ru = 'Уменьшить или увеличить на процент.'; about = 'Shrink or grow by a percentage.'
        source = $true; formats = 'png', 'jpg', 'jpeg'
        operations = @(
            [ordered]@{
                id = 'resize'; title_ru = 'Изменить размер'; title = 'Resize'; runs = $true; parameters = @{ primary = $true }
                fields = @(
                    (Field 'percent' 'number' 'Процент' 'Percent' @{ default = 50; min = 1; max = 400; step = 5 }),
                    (Field 'sharpen' 'slider' 'Резкость' 'Sharpen' @{ default = 0; min = 0; max = 2; step = 0.1 }),
                    (Field 'strip' 'checkbox' 'Убрать метаданные' 'Strip metadata' @{ default = $true })
                )
            },
            [ordered]@{
                id = 'resize_name'; title_ru = 'Имя файла'; title = 'File name'; beside = 'resize'
                fields = @((Field 'suffix' 'text' 'Окончание имени' 'Name ending' @{ default = '_small'; tooltip_ru = 'Добавляется к имени каждого файла.'; tooltip = 'Added to every file name.' }))
            }
        )
    }
    $auditPage = [ordered]@{
        id = 'audit'; title_ru = 'Отчёт'; title = 'Audit'; icon = 'file-text'
        about_ru = 'Размер и формат каждого изображения: Markdown и CSV.'; about = 'Size and format of every image: Markdown and CSV.'
        source = $true
        operations = @(
            [ordered]@{
                id = 'audit'; title_ru = 'Составить отчёт'; title = 'Write the audit'; runs = $true; parameters = @{ primary = $true }
                fields = @(
                    (Field 'columns' 'checkboxes' 'Столбцы' 'Columns' @{ min_selected = 1; default = @('size', 'format'); options = @((Option 'size' 'Размер в пикселях' 'Size in pixels'), (Option 'format' 'Формат' 'Format'), (Option 'bytes' 'Байты' 'Bytes')) })
                )
            }
        )
    }
    $comparePage = [ordered]@{
        id = 'compare'; title_ru = 'Сравнение'; title = 'Compare'
        operations = @(
            [ordered]@{
                id = 'compare'; title_ru = 'Сравнить папки'; title = 'Compare folders'; runs = $true
                block_ru = 'Сравнение пока недоступно: нужен второй источник.'; block = 'Comparing is not available yet: it needs a second source.'
            }
        )
    }
    $imOk = [bool]$convert
    [ordered]@{
        version = '0.1-stand-in'
        paths = [ordered]@{
            root = $root; input = (Join-Path $root 'input'); output = (Join-Path $root 'output')
            logs = (Join-Path $root 'logs'); report = (Join-Path $root 'report'); config = (Join-Path $root 'config')
        }
        layout = [ordered]@{
            sections = @(
                [ordered]@{ id = 'images'; title_ru = 'Изображения'; title = 'Images'; icon = 'image'; pages = @($convertPage, $resizePage) },
                [ordered]@{ id = 'checks'; title_ru = 'Проверки'; title = 'Checks'; icon = 'list'; pages = @($auditPage, $comparePage) }
            )
            service = @([ordered]@{ id = 'tools'; title_ru = 'Инструменты'; title = 'Tools'; runs = $true; direct = $true
                tooltip_ru = 'Показать в журнале инструменты двери и их версии.'; tooltip = 'List the door''s tools and their versions in the log.' })
            folders = @([ordered]@{ id = 'flatten'; title_ru = 'Выровнять назначение'; title = 'Flatten target'; kind = 'dangerous'; runs = $true; icon = 'file-stack'
                tooltip_ru = 'Файлы из вложенных папок назначения переносятся в само назначение, пустые папки удаляются.'; tooltip = 'Files from the target''s subfolders move into the target itself; empty folders are removed.' })
            shared = @('strip')
        }
        abilities = @(
            [ordered]@{ id = 'imagemagick'; text = 'ImageMagick'; ok = $imOk; tip_ru = $(if ($imOk) { "Есть: $convert" } else { 'Нет ImageMagick: операции с изображениями не пойдут.' }); tip = $(if ($imOk) { "Found: $convert" } else { 'ImageMagick is missing: image operations will fail.' }) },
            [ordered]@{ id = 'powershell'; text = "PowerShell $($PSVersionTable.PSVersion)"; ok = $true; tip_ru = 'Дверь работает в VelteVanPs.'; tip = 'The door runs in VelteVanPs.' }
        )
    } | ConvertTo-Json -Depth 12
}

# The convert/resize arguments of one file; $out is the file written.
function Arguments($op, $values, $file, $out) {
    $list = @($file)
    if ($values.strip) { $list += '-strip' }
    if ($op -eq 'convert') {
        if ($values.background -ne 'keep') { $list += '-background', $values.background, '-alpha', 'remove', '-alpha', 'off' }
        if ($null -ne $values.depth) { $list += '-depth', "$($values.depth)" }
        if ($values.format -in 'jpg', 'webp') { $list += '-quality', "$($values.quality)" }
    } else {
        $list += '-resize', "$($values.percent)%"
        if ([double]$values.sharpen -gt 0) { $list += '-unsharp', ('0x{0}' -f ([double]$values.sharpen).ToString([cultureinfo]::InvariantCulture)) }
    }
    $list + $out
}

function Output($op, $values, $file, $target) {
    $name = [IO.Path]::GetFileNameWithoutExtension($file)
    if ($op -eq 'convert') { Join-Path $target "$name.$($values.format)" }
    else { Join-Path $target ("$name$($values.suffix)" + [IO.Path]::GetExtension($file)) }
}

function Start-Tool([string]$tool, [string[]]$arguments) {
    $info = [Diagnostics.ProcessStartInfo]::new($tool)
    foreach ($item in $arguments) { $info.ArgumentList.Add($item) }
    $info.RedirectStandardOutput = $true
    $info.RedirectStandardError = $true
    $info.UseShellExecute = $false
    [Diagnostics.Process]::Start($info)
}

function Sources($source, $formats) {
    if (Test-Path -LiteralPath $source -PathType Leaf) { return @((Resolve-Path -LiteralPath $source).Path) }
    if (-not (Test-Path -LiteralPath $source -PathType Container)) { throw "source not found: $source" }
    @(Get-ChildItem -LiteralPath $source -File | Where-Object { $_.Extension.ToLowerInvariant() -in $formats } | Sort-Object Name | ForEach-Object FullName)
}

function Stopped { $env:VELTEVAN_STOP -and (Test-Path -LiteralPath $env:VELTEVAN_STOP) }

function Run($op, $source, $target, $valuesFile, $threads) {
    $values = Get-Content -Raw -LiteralPath $valuesFile | ConvertFrom-Json
    $threads = [Math]::Max(1, [int]$threads)
    $stamp = Get-Date -Format 'yyyyMMdd_HHmmss'
    New-Item -ItemType Directory -Force -Path (Join-Path $root 'logs') | Out-Null
    $script:log = Join-Path $root "logs/door_${op}_$stamp.log"
    function Say([string]$line) { [Console]::Out.WriteLine($line); Add-Content -LiteralPath $script:log -Value ($line -replace "$esc\[[0-9;]*m", '') }

    Say "BRITEREL DOOR $($op.ToUpperInvariant())"
    Say ('Root      : ' + $root)
    switch ($op) {
        'tools' {
            Say "PowerShell: $($PSVersionTable.PSVersion)"
            if ($convert) { Say ("ImageMagick: " + ((& $convert -version | Select-Object -First 1) -replace '^Version: ', '')) }
            else { Say "[WARN] ImageMagick: not found" }
            Say "Threads   : $threads"
            Say '===== OK: tools listed'
            Event @{ event = 'finish'; status = 'ok'; summary = 'tools listed' }
            return 0
        }
        'flatten' {
            if (-not (Test-Path -LiteralPath $target -PathType Container)) { Say "[ERROR] target not found: $target"; Say '===== FAILED: no target'; return 1 }
            $moved = 0
            foreach ($file in @(Get-ChildItem -LiteralPath $target -File -Recurse | Where-Object { $_.DirectoryName -ne (Resolve-Path -LiteralPath $target).Path })) {
                $to = Join-Path $target $file.Name
                $n = 2
                while (Test-Path -LiteralPath $to) { $to = Join-Path $target ("{0}_{1}{2}" -f $file.BaseName, $n++, $file.Extension) }
                Move-Item -LiteralPath $file.FullName -Destination $to
                Say "[OK] $($file.FullName) -> $to"
                $moved++
            }
            Get-ChildItem -LiteralPath $target -Directory -Recurse | Sort-Object { $_.FullName.Length } -Descending |
                Where-Object { -not (Get-ChildItem -LiteralPath $_.FullName -Force) } | Remove-Item
            Say "===== OK: $moved files moved"
            Event @{ event = 'finish'; status = 'ok'; summary = "$moved files moved" }
            return 0
        }
    }
    if ($op -notin 'convert', 'resize', 'audit') { Say "[ERROR] unknown operation: $op"; Say '===== FAILED: unknown operation'; return 2 }
    if (-not $convert) { Say '[ERROR] ImageMagick is missing'; Say '===== FAILED: ImageMagick is missing'; Event @{ event = 'finish'; status = 'failed'; summary = 'ImageMagick is missing' }; return 1 }
    $formats = if ($op -eq 'resize') { '.png', '.jpg', '.jpeg' } else { $images }
    $files = @(Sources $source $formats)
    Say ("Source    : $source ($($files.Count) files)")
    Say "Threads   : $threads"
    $done = 0; $failed = 0; $rows = @()
    Event @{ event = 'progress'; done = 0; total = $files.Count }
    if ($op -ne 'audit') { New-Item -ItemType Directory -Force -Path $target | Out-Null }
    for ($at = 0; $at -lt $files.Count; $at += $threads) {
        if (Stopped) { break }
        $batch = @($files[$at..([Math]::Min($at + $threads, $files.Count) - 1)])
        Event @{ event = 'activity'; text = ($batch | ForEach-Object { [IO.Path]::GetFileName($_) }) -join ', ' }
        $jobs = foreach ($file in $batch) {
            if ($op -eq 'audit') { @{ file = $file; process = (Start-Tool $identify @('-format', '%w,%h,%m,%b\n', "$file[0]")) ; out = $null } }
            else { $out = Output $op $values $file $target; @{ file = $file; out = $out; process = (Start-Tool $convert (Arguments $op $values $file $out)) } }
        }
        foreach ($job in $jobs) {
            $p = $job.process
            $said = $p.StandardOutput.ReadToEnd()
            $errors = $p.StandardError.ReadToEnd()
            $p.WaitForExit()
            $name = [IO.Path]::GetFileName($job.file)
            if ($p.ExitCode -eq 0) {
                if ($op -eq 'audit') {
                    $w, $h, $format, $bytes = ($said.Trim() -split ',')
                    $rows += [ordered]@{ file = $name; size = "${w}x$h"; format = $format; bytes = (Get-Item -LiteralPath $job.file).Length }
                    Say "$esc[32m[OK]$esc[0m $name  $esc[2m${w}x$h $format$esc[0m"
                } else { Say "$esc[32m[OK]$esc[0m $name -> $esc[36m$([IO.Path]::GetFileName($job.out))$esc[0m" }
            } else {
                $failed++
                Say "$esc[31m[ERROR]$esc[0m $name`: $(($errors.Trim() -split "`n")[0])"
            }
            $done++
        }
        Event @{ event = 'progress'; done = $done; total = $files.Count }
    }
    $finish = @{ event = 'finish' }
    if ($op -eq 'audit' -and $rows.Count -gt 0) {
        $reports = Join-Path $root 'report'
        New-Item -ItemType Directory -Force -Path $reports | Out-Null
        $columns = @('file') + @($values.columns)
        $csv = Join-Path $reports "audit_$stamp.csv"
        $md = Join-Path $reports "audit_$stamp.md"
        $lines = @($columns -join ',') + @($rows | ForEach-Object { $row = $_; ($columns | ForEach-Object { '"' + ("$($row[$_])" -replace '"', '""') + '"' }) -join ',' })
        Set-Content -LiteralPath $csv -Value $lines -Encoding utf8NoBOM
        $table = @("# Audit $stamp", '', "Source: $source", '', ('| ' + ($columns -join ' | ') + ' |'), ('|' + (($columns | ForEach-Object { '---' }) -join '|') + '|'))
        $table += $rows | ForEach-Object { $row = $_; '| ' + (($columns | ForEach-Object { "$($row[$_])" }) -join ' | ') + ' |' }
        Set-Content -LiteralPath $md -Value $table -Encoding utf8NoBOM
        Say "Report    : $md"
        $finish.report = $md; $finish.table = $csv
    }
    $summary = "$($done - $failed) of $($files.Count) files done" + $(if ($failed) { ", $failed failed" } else { '' })
    if (Stopped) { $status = 'stopped'; Say "===== STOPPED: $summary" }
    elseif ($failed -eq 0) { $status = 'ok'; Say "===== OK: $summary" }
    elseif ($failed -lt $done) { $status = 'partial'; Say "===== PARTIAL FAILURE: $summary" }
    else { $status = 'failed'; Say "===== FAILED: $summary" }
    $finish.status = $status; $finish.summary = $summary
    Event $finish
    if ($status -eq 'ok') { 0 } else { 1 }
}

function Preview($op, $file, $valuesFile, $before, $after) {
    if (-not $convert) { throw 'ImageMagick is missing' }
    $values = Get-Content -Raw -LiteralPath $valuesFile | ConvertFrom-Json
    $work = Join-Path ([IO.Path]::GetTempPath()) ("door_preview_" + [guid]::NewGuid().ToString('N'))
    New-Item -ItemType Directory -Path $work | Out-Null
    try {
        & $convert "$file[0]" $before
        if ($LASTEXITCODE) { throw "cannot read $file" }
        $out = Output $op $values $file $work
        & $convert @(Arguments $op $values "$file[0]" $out) 2>$null
        if ($LASTEXITCODE) { throw "ImageMagick failed on $file" }
        & $convert "$out[0]" $after
        $in = (Get-Item -LiteralPath $file).Length
        $size = (Get-Item -LiteralPath $out).Length
        $dims = (& $identify -format '%wx%h' "$out[0]")
        Event @{ event = 'facts'; text = "$([IO.Path]::GetFileName($out)): $dims, $size bytes (was $in bytes)" }
    } finally { Remove-Item -Recurse -Force -LiteralPath $work }
}

try {
    switch ($Verb) {
        'describe' { Describe; exit 0 }
        'run' { exit (Run @Rest) }
        'preview' { Preview @Rest; exit 0 }
        default { [Console]::Error.WriteLine("unknown verb: $Verb"); exit 2 }
    }
} catch {
    [Console]::Error.WriteLine($_.Exception.Message)
    exit 1
}
