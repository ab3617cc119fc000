# Run once to define SCVMM; SolraLix then calls it and reads one Hashtable a VM.
function SCVMM
{
    Import-Module VirtualMachineManager -ErrorAction SilentlyContinue
    foreach ($vm in Get-SCVirtualMachine -VMMServer localhost)
    {
        $disks = @()
        foreach ($vhd in Get-SCVirtualHardDisk -VM $vm)
        {
            $disks += @{ Name = $vhd.Name; Size = $vhd.MaximumSize }
        }
        @{
            MemoryAssignedMB    = $vm.MemoryAssignedMB
            hostName            = $vm.HostName
            computerName        = $vm.ComputerName
            BiosGuid            = $vm.BiosGuid
            Memory              = $vm.Memory
            HostId              = $vm.HostId
            GuestOS             = $vm.OperatingSystem.Name
            NumberofProcessors  = $vm.CPUCount
            VirtualMachineState = $vm.VirtualMachineState
            VMId                = $vm.VMId
            Disks               = $disks
        }
    }
}
