# Written by the Adx UI's Schedule command: loads the snap-ins, then runs the command on the target computers.
Add-PSSnapIn <snapIn> -ErrorAction:0
<targetCmd> | <actionCmd>
