# Recreates the performance counters of the plate reader, which the SharpHal health monitor reads back:
# category "QualaZo.LprCamera" (one instance per camera plus "Total"), run by SharpPerfCounterRebuilder.exe.
$categoryName = "QualaZo.LprCamera"
$counterNames = "BestPlatePerSecond", "ExposureSetPerSecond", "FPS", "GrabbedImagePerSecond", "LiveReadPerSecond", "ProcessingStartedPerSecond", "SyncsPerSecond"

if ([System.Diagnostics.PerformanceCounterCategory]::Exists($categoryName)) {
    [System.Diagnostics.PerformanceCounterCategory]::Delete($categoryName)
}

$counters = New-Object System.Diagnostics.CounterCreationDataCollection
foreach ($counterName in $counterNames) {
    $counter = New-Object System.Diagnostics.CounterCreationData($counterName, $counterName, [System.Diagnostics.PerformanceCounterType]::RateOfCountsPerSecond32)
    $counters.Add($counter) | Out-Null
}

[System.Diagnostics.PerformanceCounterCategory]::Create($categoryName, "Plate reader", [System.Diagnostics.PerformanceCounterCategoryType]::MultiInstance, $counters) | Out-Null
