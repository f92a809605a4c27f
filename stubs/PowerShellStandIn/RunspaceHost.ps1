# Stand-in for Windows PowerShell's in-process runspace: this script runs inside one pwsh process per
# Runspace of the PowerShellStandIn assembly. It keeps one real runspace open and, for each line of
# standard input (the path of a request written as CliXml), sets or reads a variable of it or invokes
# a pipeline in it, writes the reply as CliXml to the same path plus '.out', and answers 'done <path>'.

function Get-FailureMessage($Failure) {
    while ($Failure -is [System.Management.Automation.MethodInvocationException] -and $null -ne $Failure.InnerException) {
        $Failure = $Failure.InnerException
    }
    $Failure.Message
}

$runspace = [runspacefactory]::CreateRunspace()
$runspace.Open()

while ($true) {
    $path = [Console]::In.ReadLine()
    if ($null -eq $path) {
        break
    }
    $reply = @{}
    try {
        $request = Import-Clixml -LiteralPath $path
        switch ($request.Op) {
            'SetVariable' {
                # An array of the host arrives as a list; it is made an array again.
                $value = $request.Value
                if ($value -is [System.Collections.ArrayList] -and $value.psobject.TypeNames[0] -eq 'Deserialized.System.Object[]') {
                    $value = $value.ToArray()
                }
                $runspace.SessionStateProxy.SetVariable($request.Name, $value)
            }
            'GetVariable' {
                $reply.Value = $runspace.SessionStateProxy.GetVariable($request.Name)
            }
            'Invoke' {
                $shell = [powershell]::Create()
                $shell.Runspace = $runspace
                foreach ($script in $request.Scripts) {
                    [void]$shell.AddScript($script)
                }
                try {
                    $reply.Output = [System.Collections.ArrayList]::new($shell.Invoke())
                }
                catch {
                    $reply.Failure = @{ Message = Get-FailureMessage $_.Exception }
                }
                $reply.Errors = [System.Collections.ArrayList]::new()
                foreach ($record in $shell.Streams.Error) {
                    [void]$reply.Errors.Add($record.ToString())
                }
                $shell.Dispose()
            }
            default {
                throw "Unknown request '$($request.Op)'."
            }
        }
    }
    catch {
        $reply.Failure = @{ Message = Get-FailureMessage $_.Exception }
    }
    Export-Clixml -LiteralPath ($path + '.out') -InputObject $reply -Depth 4
    [Console]::Out.WriteLine('done ' + $path)
    [Console]::Out.Flush()
}

$runspace.Close()
