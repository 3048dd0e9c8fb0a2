# Sample story for the start: one line a node or screen action (see README).
# Home screen and menu labels.
label: New Game
label: Day 3 of 7
label:   Settings  
label: CONTINUE
label: back
label: Yes, please
label: Be *very* careful
label: Listen closely
label: Open the <font="special">storybook</font>
legacy: Quit
# Dialogue, a bubble and a to-do.
say Luka: Morning, Gran!
set holding_book: The 5 Pillars of Success
say Gran: You're reading {holding_book} again?
set holding_book: Natural Photography Volume 5
say Gran: You're reading {holding_book} again?
say Luka: You're reading {holding_book} again?
bubble Rolo: Psst, over here!
todo: "Find the key<line>behind the old shed"
say Luka: I never wrote this line down.
say Gran: That's the burning-henhouse sort of thing.
# The book: text, a choice with two picks, a render.
book: Chapter One
book: Impressive. You made it through<line>your first <font="special">turning point</font> without much trouble.
choice: The story begins. Nobody knows how it ends. |You feel ___.
pick: hum
pick: weep
render
# Charms and the story tree.
card: Weep
title: A Fork in the Road
