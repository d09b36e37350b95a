# Instala LiveCutter en AppDir. Lo lanza LiveCutter-Setup.exe, que pinta cada paso a partir de
# las líneas ##PLAN|a;b, ##STEP|n, ##OK|n|msg, ##WARN|n|msg, ##FAIL|n|msg y ##END.
# Lo que ya está instalado se reutiliza, así que un reintento no repite nada.
# Funciona con Windows PowerShell 5.1 y con PowerShell 7 (el BOM de UTF-8 hace que 5.1 lea bien
# las tildes).
param(
  [Parameter(Mandatory = $true)][string]$AppDir,
  [switch]$Shortcuts,
  [switch]$Desktop,
  [string]$Name = 'LiveCutter',
  [ValidateSet('ia', 'reglas', 'ninguna')][string]$Ia = 'reglas'
)

# El instalador lee UTF-8.
[Console]::OutputEncoding = New-Object System.Text.UTF8Encoding $false
$log = Join-Path $AppDir 'instalacion.log'
# Modelo de Ollama que escribe los títulos y hashtags en el modo «ia».
$modelo = 'qwen2.5:7b'
$basePath = $env:PATH

# Cada línea va al instalador y a instalacion.log ("Abrir registro").
function Say([string]$line) {
  [Console]::Out.WriteLine($line)
  [IO.File]::AppendAllText($log, $line + "`r`n")
}

# Ejecuta un programa y pasa su salida (también la de error) por Say.
function Run {
  $ErrorActionPreference = 'Continue'
  $exe, $rest = $args
  & $exe @rest 2>&1 | ForEach-Object { Say "$_" }
}

# Vuelve a leer el PATH de la máquina y del usuario: así lo recién instalado se encuentra sin
# reiniciar, como hace el lanzador.
function Update-Path {
  $sep = [IO.Path]::PathSeparator
  $env:PATH = [Environment]::GetEnvironmentVariable('Path', 'Machine') + $sep +
    [Environment]::GetEnvironmentVariable('Path', 'User') + $sep +
    "$env:LOCALAPPDATA\Microsoft\WinGet\Links" + $sep + $basePath
}

function Have([string]$cmd) { [bool](Get-Command $cmd -ErrorAction SilentlyContinue) }

function Install-Winget([string]$id) {
  if (-not (Have winget)) { return }
  Run winget install --id $id -e --silent --accept-package-agreements --accept-source-agreements
  Update-Path
}

# Reutiliza lo que ya está o lo instala con winget; si no se puede, solo avisa.
function Tool([string]$label, [string]$id, [scriptblock]$found) {
  if (& $found) { return 'OK|Ya estaba instalado' }
  if (-not (Have winget)) { return "WARN|Falta winget: instala $label a mano" }
  Install-Winget $id
  if (& $found) { return 'OK|Instalado' }
  "WARN|No se pudo instalar $label"
}

$plan = @('Python', 'ffmpeg', 'Deno', 'WebView2', 'Microsoft Edge', 'LiveCutter', 'Subtítulos y títulos')
if ($Shortcuts) { $plan += 'Accesos directos' }
$plan += 'Desinstalador'

# Corre un paso y lo cierra con OK, WARN o FAIL; un error inesperado acaba en $onError.
function Step([string]$step, [string]$onError, [scriptblock]$body) {
  $n = [array]::IndexOf($plan, $step) + 1
  Say "##STEP|$n"
  $ErrorActionPreference = 'Stop'
  try { $r = @(& $body)[-1] } catch { $r = "$onError|$($_.Exception.Message)" }
  $kind, $msg = "$r" -split '\|', 2
  Say "##$kind|$n|$msg"
}

# El desinstalador saca de aquí el nombre de los accesos directos y de la clave del registro.
[IO.File]::WriteAllText((Join-Path $AppDir 'instalador\nombre.txt'), $Name)
Say ('##PLAN|' + ($plan -join ';'))
Update-Path

Step 'Python' 'FAIL' {
  if (-not (Have py)) { Install-Winget 'Python.Python.3.12' }
  if (-not (Have py)) { return 'FAIL|No hay Python y no se pudo instalar con winget' }
  'OK|' + (& py --version 2>&1)
}
Step 'ffmpeg' 'WARN' { Tool 'ffmpeg' 'Gyan.FFmpeg' { Have ffmpeg } }
Step 'Deno' 'WARN' { Tool 'Deno' 'DenoLand.Deno' { Have deno } }
Step 'WebView2' 'WARN' {
  Tool 'WebView2' 'Microsoft.EdgeWebView2Runtime' { Test-Path "${env:ProgramFiles(x86)}\Microsoft\EdgeWebView\Application" }
}
Step 'Microsoft Edge' 'WARN' {
  Tool 'Microsoft Edge' 'Microsoft.Edge' { Test-Path "${env:ProgramFiles(x86)}\Microsoft\Edge\Application\msedge.exe" }
}

Step 'LiveCutter' 'FAIL' {
  $venv = Join-Path $AppDir '.venv'
  $python = Join-Path $venv 'Scripts\python.exe'
  if (-not (Test-Path $python)) { Run py -m venv $venv }
  if (Test-Path $python) { Run $python -m pip install --disable-pip-version-check -e $AppDir }
  if (-not (Test-Path (Join-Path $venv 'Scripts\pythonw.exe'))) { return 'FAIL|No se pudo crear el entorno de Python (.venv)' }
  if ($LASTEXITCODE -ne 0) { return 'FAIL|pip no pudo instalar LiveCutter: mira el registro' }
  'OK|Instalado'
}

Step 'Subtítulos y títulos' 'WARN' {
  # Solo se cambia la línea modo_ia: el resto de la configuración del usuario se queda.
  $toml = Join-Path $AppDir 'livecutter.toml'
  $line = "modo_ia = `"$Ia`""
  $old = @(if (Test-Path $toml) { [IO.File]::ReadAllLines($toml) })
  $new = if ($old -match '^\s*modo_ia\s*=') { $old -replace '^\s*modo_ia\s*=.*', $line } else { @($line) + $old }
  [IO.File]::WriteAllLines($toml, [string[]]$new)
  if ($Ia -ne 'ia') { return "OK|Modo ${Ia}: no hace falta descargar nada" }
  if (-not (Have ollama)) { Install-Winget 'Ollama.Ollama' }
  if (-not (Have ollama)) { return 'WARN|No se pudo instalar Ollama: los títulos se harán con reglas' }
  Run ollama pull $modelo
  if ($LASTEXITCODE -ne 0) { return "WARN|No se pudo descargar el modelo $modelo" }
  "OK|Modelo $modelo listo"
}

if ($Shortcuts) {
  Step 'Accesos directos' 'WARN' {
    $shell = New-Object -ComObject WScript.Shell
    $dirs = @([Environment]::GetFolderPath('Programs'))
    if ($Desktop) { $dirs += [Environment]::GetFolderPath('DesktopDirectory') }
    foreach ($d in $dirs) {
      $lnk = $shell.CreateShortcut((Join-Path $d "$Name.lnk"))
      $lnk.TargetPath = Join-Path $AppDir 'LiveCutter.exe'
      $lnk.WorkingDirectory = $AppDir
      $lnk.Save()
    }
    'OK|' + ($(if ($Desktop) { 'Menú Inicio y escritorio' } else { 'Menú Inicio' }))
  }
}

Step 'Desinstalador' 'WARN' {
  $key = "HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall\$Name"
  New-Item -Path $key -Force | Out-Null
  $values = @{
    DisplayName = $Name
    UninstallString = '"' + (Join-Path $AppDir 'desinstalar.exe') + '"'
    InstallLocation = $AppDir
    DisplayIcon = Join-Path $AppDir 'LiveCutter.exe'
  }
  foreach ($v in $values.Keys) { New-ItemProperty -Path $key -Name $v -Value $values[$v] -Force | Out-Null }
  'OK|En Configuración > Aplicaciones'
}

Say '##END'
