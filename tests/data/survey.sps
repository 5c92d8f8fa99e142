* Makes survey.sav (bytecode-compressed) and survey_plain.sav (uncompressed) with Debian's pspp:
*   pspp survey.sps   (run in this folder).
SET LOCALE='UTF-8'.
DATA LIST LIST /id (F8.0) gender (F1.0) age_group (F1.0) q5_1 (F1.0) q5_2 (F1.0) q5_3 (F1.0) comment (A20) satisfaction_overall (F8.2).
BEGIN DATA.
1 1 2 4 5 4 "Quick delivery" 4.5
2 2 1 5 4 5 "Żółw wolny" 3.25
3 1 3 2 2 1 "" 1
4 2 9 9 3 2 "Bardzo długi komentarz" 2.5
5 1 2 1 1 9 "ok" .
6 2 1 3 9 3 "" 5
END DATA.
VARIABLE LABELS id 'Respondent id' gender 'Gender' age_group 'Age group'
  q5_1 'Satisfaction: price' q5_2 'Satisfaction: quality' q5_3 'Satisfaction: service'.
VARIABLE LABELS comment 'Comment' /satisfaction_overall 'Overall satisfaction (mean)'.
VALUE LABELS gender 1 'Male' 2 'Female'
  /age_group 1 '18-29' 2 '30-49' 3 '50+' 9 'Refused'
  /q5_1 q5_2 q5_3 1 'Very dissatisfied' 2 'Dissatisfied' 3 'Neutral' 4 'Satisfied' 5 'Very satisfied' 9 'Hard to say'.
MISSING VALUES age_group (9) q5_1 q5_2 q5_3 (9).
SAVE OUTFILE='survey.sav' /COMPRESSED.
SAVE OUTFILE='survey_plain.sav' /UNCOMPRESSED.
